/*
 * Blocks that assign materials to UV islands of composed pattern layers. A UVLayoutBlock heads a
 * chain and passes itself as prevData to the blocks that follow. UVMaterialBlock reads its slots,
 * which hold a pattern block, a texture block, tints and transforms. During Execute, the material
 * block asks its pattern block for flatten steps covering the selected islands, attaches the
 * texture's bake info, builds a BMaterial and stamps it on every face, then hands the shared state
 * to the next operation block. The pattern block selects islands by pattern and optional index
 * ranges, and the texture block turns a colour name or a file into textures, caching by input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Ode.Model;

using SandboxLib.Foundations;
using SandboxLib.MathSpace;

using CodeModel.Blockly.Models.UV;

namespace CodeModel.Blockly.Models
{
	/// <summary>
	/// Heads a chain of UV operation blocks and takes its variable name from the "varName" field.
	/// </summary>
	public class UVLayoutBlock : BlocklyBlock, IBlockVariable
	{
		public RenderTarget2D RT;
		public Dictionary<int, RenderTarget2D> StepTargets;

		public string Name { get; set; }

		public UVLayoutBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node )
		{
			ChangesRequireModelRefill = false;
			StepTargets = new Dictionary<int, RenderTarget2D>();
		}

		public override bool TryCalculateValues( object prevData )
		{
			foreach (BlocklyBlockChild field in Fields)
			{
				Err<object> value = field.GetValue();
				if (!value.Success) return FailurePoint_NoMsg();

				switch (field.Name)
				{
					case "varName":		{ Name = (string)value.Result; } break;
					// Any field other than varName throws rather than being ignored, so the
					// block's field set must match exactly.
					default: throw new NotSupportedException();
				}
			}

			// Passing this block rather than prevData gives the following blocks a non-null
			// prevData, which UVMaterialBlock requires.
			if (NextSibling != null) NextSibling.TryCalculateValues(this);

			// When this layout is the user's current selection, the selection is flagged dirty
			// after each successful recalculation.
			if (this == BProject.UserSelection.SelectedUVBlock)
				BProject.UserSelection.SetSelectedUVBlockIsDirty();

			return true;
		}

		public override Err<object> GetValue(  )
		{
			// Gives a parent no value to use.
			return new Err<object>(null);
		}
	}

	public class UVMaterialBlock : BlocklyBlock, IUVOperationBlock
	{
		IUVGetPattern pattern;
		IUVGetTexture texture;

		IUVGetTint tint, emissive;
		IUVGetSpecular specular;
		ITransform texTransform, uvTransform;

		public UVMaterialBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node ) {}

		public override bool TryCalculateValues( object prevData )
		{
			// Without a non-null prevData, such as a UVLayoutBlock supplies, the block only warns
			// and does not recalculate its siblings.
			if (prevData == null) return WarningPoint_NoMsg();

			pattern = null; texture = null; tint = null; specular = null; emissive = null; texTransform = null; uvTransform = null;
			foreach (BlocklyBlockChild field in Fields)
			{
				Err<object> value = field.GetValue();
				// Field success is not checked here; a failed or wrongly typed value fails the
				// type test and leaves that slot null.
				switch (field.Name)
				{
					case "pattern":		{ if (value.Result is IUVGetPattern) pattern = (IUVGetPattern)value.Result; } break;
					case "texture":		{ if (value.Result is IUVGetTexture) texture = (IUVGetTexture)value.Result; } break;
					case "tint":		{ if (value.Result is IUVGetTint) tint = (IUVGetTint)value.Result; } break;
					case "specular":	{ if (value.Result is IUVGetSpecular) specular = (IUVGetSpecular)value.Result; } break;
					case "emissive":	{ if (value.Result is IUVGetTint) emissive = (IUVGetTint)value.Result; } break;
					case "textransform":	{ if (value.Result is ITransform) texTransform = (ITransform)value.Result; } break;
					case "uvtransform":		{ if (value.Result is ITransform) uvTransform = (ITransform)value.Result; } break;
					default: throw new NotSupportedException();
				}
			}

			// Only the pattern is required; every other slot may stay null and is then skipped in
			// Execute.
			if (pattern == null) return WarningPoint(ErrorType.PatternNotFound);

			if (NextSibling != null) NextSibling.TryCalculateValues(prevData);

			return true;
		}

		public override Err<object> GetValue(  )
		{
			return new Err<object>(null);
		}

		public void Execute( UVLayoutExecutionStepsContainer state, string islandNamesPrefix, Compose.ComposeRuntimeLayer rootLayer, bool inReuseMode, HashSet<UVLayoutBlock> processed )
		{
			if (pattern != null)
			{
				// Flatten steps come back empty in reuse mode or when the pattern has no process;
				// then no faces receive the material, but the chain still continues.
				List<LSCMFlattenMeshStep> flatSteps = pattern.AddFlattenStepsToState(state, islandNamesPrefix, rootLayer, inReuseMode);

				BakeTextureInfo bakeInfo = null;
				if (texture != null && flatSteps.Count > 0)
				{
					// Get hands out the texture block's BakeInfo with a fresh TextureTransform, so
					// texTransform below starts from a clean transform on each execution instead
					// of compounding.
					bakeInfo = texture.Get();
					if (bakeInfo != null)
					{
						foreach (LSCMFlattenMeshStep fs in flatSteps)
							fs.AddTexture(bakeInfo);
					}
				}

				BMaterial mat = new BMaterial(pattern, state.GetFreeMaterialName(pattern.GetName()));
				if (tint != null) mat.DiffuseTint = tint.Get();

				if (specular != null)
				{
					mat.Specular = specular.GetTint();
					mat.SpecularIntensity = specular.GetIntensity();
				}

				if (emissive != null) mat.Emissive = emissive.Get();

				// The texture transform is applied only when there is bake info, so without a
				// texture slot the texTransform slot has no effect.
				if (bakeInfo != null && texTransform != null)
				{
					texTransform.SetTransform(bakeInfo.TexTransform, null);
				}

				if (uvTransform != null)
				{
					foreach (LSCMFlattenMeshStep fs in flatSteps)
					{
						// Each step gets its own new container, so steps neither share nor
						// accumulate one transform object.
						SRTContainer transform = new SRTContainer();
						uvTransform.SetTransform(transform, null);
						fs.Transform = transform.Transform;
					}
				}

				foreach (LSCMFlattenMeshStep fs in flatSteps)
				{
					foreach (UVMesh uvMesh in fs.AllMeshes)
					{
						foreach (BFace f in uvMesh.Mesh.Faces)
							f.Material = mat;
						uvMesh.Layer.BubbleUpUpdateCSGMeshSplitFaceMaterials();
					}
				}
			}

			// Recorded before moving on, so the next operation can see which block ran before it.
			state.prevOperation = this;
			// The chain stops at the first sibling that is not an operation block; processed is
			// passed along unchanged.
			IUVOperationBlock next = NextSibling as IUVOperationBlock;
			if (next != null) next.Execute(state, islandNamesPrefix, rootLayer, inReuseMode, processed);
		}
	}

	/// <summary>
	/// Chooses islands from the layers of one pattern, optionally narrowed by index ranges given in
	/// its "seamName" field.
	/// </summary>
	public class UVMaterialPatternBlock : BlocklyBlock, IUVGetPattern
	{
		public PatternExtrudeProcessVarBlock process;
		public string patternName;
		public List<UVIndexRange> uvRanges = new List<UVIndexRange>();	// Empty for all

		public UVMaterialPatternBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node, 1 ) { }

		public override bool TryCalculateValues( object prevData )
		{
			patternName = null;
			// uvRanges is cleared before parsing so ranges from an earlier command do not carry
			// over.
			uvRanges.Clear();
			string uvRangeCommands = null;

			foreach( BlocklyBlockChild field in Fields )
			{
				Err<object> value = field.GetValue();
				if ( !value.Success )
					return FailurePoint_NoMsg();

				switch( field.Name )
				{
					case "patternName":	{ patternName = (string) value.Result; } break;
					case "seamName":	{ uvRangeCommands = (string) value.Result; } break;
					default: throw new NotSupportedException();
				}
			}

			// Range commands are optional!
			if ( !string.IsNullOrWhiteSpace( uvRangeCommands ) && !this.SetIndexRangeCommand( uvRangeCommands ) )
				return WarningPoint( "Invalid Command", "Specify none, or an index, or an index range, or a set of ranges separated by ';'" );

			// Resolves patternName to a process variable block; a null result means the pattern
			// was not found, and the block warns.
			process = this.AddOrUpdateVariable<PatternExtrudeProcessVarBlock>( 0, patternName );

			if ( process == null )
				return WarningPoint( ErrorType.PatternNotFound );

			if ( NextSibling != null )
				NextSibling.TryCalculateValues( prevData );

			return true;
		}

		/// <summary>
		/// Parses a ';'-separated list where each item is one integer or "a-b". "1;3-4;7" gives
		/// ranges {1}, {3..4} and {7}. "1;" fails on the empty item, and "1-2-3" fails because
		/// splitting on '-' gives three parts. Ranges are kept in order, and each later one applies
		/// one level further down the layer tree.
		/// </summary>
		private bool SetIndexRangeCommand( string indexRangeCommand )
		{
			// Example: "1;3-4;7"
			string[] commands = indexRangeCommand.Split(';');

			if ( commands.Length == 0 )
				return false;

			foreach( string command in commands )
			{
				// Empty commands are invalid
				if ( string.IsNullOrWhiteSpace( command ) )
					return false;

				int x;

				// Check for single item command
				if ( int.TryParse( command, out x ) )
				{
					// A lone integer becomes a single-index range whose end stays 0.
					this.uvRanges.Add( new UVIndexRange( x ) );
					continue;
				}

				// Check for range command
				string[] rangeCommands = command.Split( '-' );

				if ( rangeCommands.Length != 2 )
					return false;

				string s = rangeCommands[0];
				string e = rangeCommands[1];

				if ( string.IsNullOrWhiteSpace( s ) || string.IsNullOrWhiteSpace( e ) )
					return false;

				if ( !int.TryParse( s, out x ) )
					return false;

				int y;
				if ( !int.TryParse( e, out y ) )
					return false;

				UVIndexRange range = new UVIndexRange( x, y );
				this.uvRanges.Add( range );
			}

			return true;
		}

		public override Err<object> GetValue(  )
		{
			// The recalculation result is ignored, so the parent always receives this block, even
			// after a warning or failure.
			TryCalculateValues(null);
			return new Err<object>(this);
		}

		/// <summary>
		/// Groups the selected meshes by uvIndex into flatten steps. The first mesh with an index
		/// opens a step. A later mesh with the same index joins that step as an aux mesh only if
		/// its vertex and face counts equal the first mesh's; otherwise it opens its own step.
		/// Three index-0 meshes with 8, 8 and 10 vertices and equal face counts give two steps, the
		/// first with one aux mesh. Meshes with no faces are skipped.
		/// </summary>
		public List<LSCMFlattenMeshStep> AddFlattenStepsToState( UVLayoutExecutionStepsContainer state, string islandNamesPrefix, Compose.ComposeRuntimeLayer rootLayer, bool inReuseMode )
		{
			List<LSCMFlattenMeshStep> ret = new List<LSCMFlattenMeshStep>();
			if ( inReuseMode ||  process == null )
				return ret;

			List<UVMesh> affectedUVMeshes = this.GetIslands( islandNamesPrefix, rootLayer );
			if ( affectedUVMeshes != null )
			{
				Dictionary<int, LSCMFlattenMeshStep> indexMeshes = new Dictionary<int, LSCMFlattenMeshStep>();

				foreach( UVMesh mesh in affectedUVMeshes )
				{
					if ( mesh.Mesh.Faces.Count == 0 )
						continue;

					LSCMFlattenMeshStep step = null;
					if ( indexMeshes.TryGetValue( mesh.Mesh.uvIndex, out step ) )
					{
						// Not identical, so they shouldn't be in the same unwrap step
						if ( mesh.Mesh.Vertices.Count != step.Mesh.Mesh.Vertices.Count || mesh.Mesh.Faces.Count != step.Mesh.Mesh.Faces.Count )
							step = null;
					}

					if ( step == null )
					{
						step = state.AddFlattenStep( this, true );
						step.Mesh = mesh;
						ret.Add( step );

						// Only the first step for an index is kept in the dictionary, so later
						// meshes with that index always compare against the first mesh.
						if ( !indexMeshes.ContainsKey( mesh.Mesh.uvIndex ) )
							indexMeshes.Add( mesh.Mesh.uvIndex, step );
					}
					else
					{
						step.AuxMeshes.Add( mesh );
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Returns null rather than an empty list when nothing matches, which
		/// AddFlattenStepsToState checks for.
		/// </summary>
		public List<UVMesh> GetIslands( string islandNamesPrefix, Compose.ComposeRuntimeLayer rootLayer )
		{
			List<UVMesh> affectedMeshes = new List<UVMesh>();
			// Only pattern layers whose instance uses this block's process are searched; process
			// must be non-null here.
			IEnumerable<Compose.PatternLayer> patternLayers = from m in rootLayer.AllPatternLayers where m.PatternInstance.pattern == this.process.process select m;

			// Select all islands of pattern
			if ( this.uvRanges.Count == 0 )
			{
				foreach( Compose.PatternLayer pl in patternLayers )
					AddAllUVMeshes( pl, affectedMeshes );
			}
			else
			{
				foreach( Compose.PatternLayer pl in patternLayers ) {
					// The first range indexes a layer's nested layers when it has any, and its UV
					// meshes otherwise.
					IEnumerable<object> nestedItems = pl.Layers.Count > 0 ? pl.Layers : (IEnumerable<object>) pl.UVMeshes;
					this.AddNestedMeshes( nestedItems, affectedMeshes, 0 );
				}
			}

			if ( affectedMeshes.Count == 0 )
				return null;

			return affectedMeshes;
		}

		/// <summary>
		/// Collects a layer's UV meshes and then, depth first, those of every nested layer; each
		/// nested layer is cast to PatternLayer, and the cast throws for any other kind.
		/// </summary>
		private static void AddAllUVMeshes( Compose.PatternLayer layer, List<UVMesh> affectedMeshes )
		{
			affectedMeshes.AddRange( layer.UVMeshes );
			foreach( Compose.ComposeRuntimeLayer nestedLayer in layer.Layers )
				AddAllUVMeshes( (Compose.PatternLayer) nestedLayer, affectedMeshes );
		}

		/// <summary>
		/// The range at uvRangeIndex picks items at this depth with Skip and Take. A range past the
		/// item count picks nothing, and a reversed range such as "4-3" has Count 0 and also picks
		/// nothing. For ranges "1;0-1", the second child layer is picked and its first two children
		/// are then collected whole.
		/// </summary>
		private void AddNestedMeshes( IEnumerable<object> currentMeshes, List<UVMesh> mut_affectedMeshes, int uvRangeIndex )
		{
			UVIndexRange range = this.uvRanges[ uvRangeIndex ];
			// A single-index range keeps end at 0, so its Count would be wrong; that is why a
			// single index takes exactly 1.
			foreach( object mesh in currentMeshes.Skip( range.start ).Take( range.singleIndex ? 1 : range.Count ) )
			{
				// At the last range, a picked layer contributes its own UV meshes and those of
				// nested layers.
				if ( uvRangeIndex == this.uvRanges.Count - 1 )
				{
					// Grab all the remaining UVMeshes
					if ( mesh is Compose.PatternLayer )
						AddAllUVMeshes( (mesh as Compose.PatternLayer), mut_affectedMeshes );
					else if ( mesh is UVMesh )
						mut_affectedMeshes.Add( (mesh as UVMesh) );
					continue;
				}
				else if ( mesh is Compose.PatternLayer )
				{
					Compose.PatternLayer layer = mesh as Compose.PatternLayer;
					IEnumerable<object> nestedItems = layer.Layers.Count > 0 ? layer.Layers : (IEnumerable<object>) layer.UVMeshes;
					// Before the last range, only layers are descended into; UV meshes picked at
					// such a depth are dropped.
					this.AddNestedMeshes( nestedItems, mut_affectedMeshes, uvRangeIndex + 1 );
				}
			}
		}

		public string GetName()
		{
			return this.patternName;
		}

		/// <summary>
		/// An inclusive index range, or a single index when singleIndex is set.
		/// </summary>
		public class UVIndexRange
		{
			public readonly int start;
			public readonly int end;
			public readonly bool singleIndex;
			/// <summary>
			/// Only meaningful for a real range; for "3-4" it is 2.
			/// </summary>
			public int Count { get { return this.end - this.start + 1; } }

			public UVIndexRange( int start )
			{
				this.start = start;
				this.singleIndex = true;
			}

			public UVIndexRange( int start, int end )
			{
				this.start = start;
				this.end = end;
				this.singleIndex = false;
			}

			/// <summary>
			/// Yields start alone for a single index, otherwise start through end inclusive.
			/// </summary>
			public IEnumerable<int> GetIndicies()
			{
				if ( this.singleIndex )
				{
					yield return this.start;
				}
				else
				{
					for ( int i = this.start; i <= this.end; i++ )
						yield return i;
				}
			}
		}
	}

	/// <summary>
	/// Turns its "textureName" field into diffuse, normal and specular textures and wraps them in a
	/// BakeTextureInfo.
	/// </summary>
	public class UVMaterialTextureBlock : BlocklyBlock, IUVGetTexture
	{
		public enum TextureMode { Single, Tile }

		public string relativeDiffuseInputPath;
		public Texture2D diffuseTexture, normalTexture, specularTexture;
		public TextureMode textureMode;

		public string diffuseFullpath, normalFullpath, specularFullpath;

		public BakeTextureInfo BakeInfo;

		public UVMaterialTextureBlock( BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node ) : base( tree, parent, prevSibling, node, 1 ) {}

		public override bool TryCalculateValues( object prevData )
		{
			// Input
			string diffuseInput = null;

			foreach( BlocklyBlockChild field in Fields )
			{
				Err<object> value = field.GetValue();
				if ( !value.Success )
					return FailurePoint_NoMsg();

				switch ( field.Name )
				{
					case "textureName": { diffuseInput = (string) value.Result; } break;
					default: throw new NotSupportedException();
				}
			}

			// Cached
			if ( this.relativeDiffuseInputPath != diffuseInput )
			{
				// The input is recorded as cached before loading; LoadFile clears it and sets it
				// again only once the file exists, so a missing file is retried on the next
				// recalculation.
				this.relativeDiffuseInputPath = diffuseInput;

				// Process commands
				switch ( diffuseInput )
				{
					// Names between double slashes select built-in textures and drop any normal
					// and specular maps.
					case "//checkerboard//":
						this.diffuseTexture = BProject.checkerboardTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//white//":
						this.diffuseTexture = BProject.whiteTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//black//":
						this.diffuseTexture = BProject.blackTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//red//":
						this.diffuseTexture = BProject.redTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//orange//":
						this.diffuseTexture = BProject.orangeTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//yellow//":
						this.diffuseTexture = BProject.yellowTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//green//":
						this.diffuseTexture = BProject.greenTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//blue//":
						this.diffuseTexture = BProject.blueTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//indigo//":
						this.diffuseTexture = BProject.indigoTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					case "//violet//":
						this.diffuseTexture = BProject.violetTexture;
						this.normalTexture = null;
						this.specularTexture = null;
						break;

					default:
						// A missing file fails the block, but a file that exists and cannot be
						// read still succeeds with a checkerboard, as LoadFile shows.
						if ( !LoadFile( diffuseInput ) )
							return FailurePoint( string.Format( "File not found: '{0}'", diffuseInput ), "Check file exists" );
						break;
				}
			}

			// Rebuild transform
			{
				// BakeInfo is replaced and the old one disposed on every recalculation, cached
				// input or not, so a BakeInfo obtained earlier should be treated as disposed after
				// the next recalculation.
				this.BakeInfo?.Dispose();
				this.BakeInfo = new BakeTextureInfo( this.diffuseTexture, this.normalTexture, this.specularTexture );
				this.BakeInfo.TexTransform = new TextureTransform();
			}

			if ( NextSibling != null ) 
				NextSibling.TryCalculateValues( prevData );

			return true;
		}

		public override SandboxLib.Foundations.Err<object> GetValue(  )
		{
			TryCalculateValues(null);
			return new SandboxLib.Foundations.Err<object>(this);
		}

		/// <summary>
		/// Resetting TexTransform here discards any transform an earlier Execute applied, so
		/// texture transforms do not build up across runs.
		/// </summary>
		public BakeTextureInfo Get()
		{
			if ( this.BakeInfo != null )
				this.BakeInfo.TexTransform = new TextureTransform();

			return this.BakeInfo;
		}

		private bool LoadFile( string newRelativeDiffusePath )
		{
			// Cleared first so a failed lookup leaves no cached name and the next recalculation
			// tries again.
			relativeDiffuseInputPath = null;
			// Any exception while building paths, for example from invalid path characters, is
			// caught and reported as a missing file.
			try
			{
				string ext = System.IO.Path.GetExtension( newRelativeDiffusePath );
				string baseName = System.IO.Path.GetFileNameWithoutExtension( newRelativeDiffusePath );

				diffuseFullpath = System.IO.Path.GetFullPath( System.IO.Path.Combine(BProject.Instance.project.TexturesDir, newRelativeDiffusePath) );
				// For "wood.png", the normal and specular paths become "wood_normal.png" and
				// "wood_spec.png" in the textures directory; only the diffuse file is loaded here.
				normalFullpath = System.IO.Path.GetFullPath( System.IO.Path.Combine(BProject.Instance.project.TexturesDir, baseName + "_normal" + ext) );
				specularFullpath = System.IO.Path.GetFullPath( System.IO.Path.Combine(BProject.Instance.project.TexturesDir, baseName + "_spec" + ext) );

				if( ! System.IO.File.Exists(diffuseFullpath) )
					return false;
			}
			catch { return false; }

			// From here on the name stays cached even if decoding fails, so a broken image is not
			// retried until the name changes.
			this.relativeDiffuseInputPath = newRelativeDiffusePath;
			try
			{
				using ( System.IO.FileStream codeFile = new System.IO.FileStream(diffuseFullpath, System.IO.FileMode.Open, System.IO.FileAccess.Read) )
				{
					diffuseTexture = Texture2D.FromStream(SandboxLib.Foundations.DI.Import<GraphicsDevice>(), codeFile);
				}
			}
			catch
			{
				// An unreadable image is reported as a warning and replaced by the checkerboard,
				// and LoadFile still returns true.
				BProject.Instance.DispatchError( new Models.Blocks.BlockErrorItem( this, Blocks.BlockErrorType.Warning, string.Format( "Unable to load texture '{0}', defaulting to Checker Board", System.IO.Path.GetFileName( this.diffuseFullpath ) ), "Check the texture is an image file, and is one of these formats: PNG, BMP, JPG, JPEG" ) );
				diffuseTexture = BProject.checkerboardTexture;
			}

			return true;
		}
	}
}
