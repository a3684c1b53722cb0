/*
 * Hosts a MonoGame drawing surface inside a WPF content control and runs an interactive 3D editor
 * view with physics on it. LoadControl sizes the surface and then calls Load3dContent, which
 * registers content, renderers and the pipeline with DI, sets up an orbit camera, builds a BEPU
 * space with a ground box and a grab spring, creates a line grid and a light rig, and finally
 * subscribes to the surface's Update, VisualiserUpdate and Draw events. The Update and Draw
 * handlers take the same BProject.UserSelection.UpdateRenderLock for their main work. Draw chooses
 * between a grid-and-axis view and the two-pass model pipeline, depending on
 * TransformVisualisations.Visible and on whether a master tree exists.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BEPUphysics;
using BEPUphysics.BroadPhaseEntries;
using BEPUphysics.CollisionRuleManagement;
using BEPUphysics.PositionUpdating;
using BEPUphysicsDrawer.Lines;
using Contour.DX.View;
using Eto.CodeModel;
using Eto.Wpf.Forms;
using JitterDemo;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonogameInWinformsExample;
using SandboxLib;
using SandboxLib.Foundations;
using SandboxLib.Input.Mouse;
using SandboxLib.Physics;
using CodeModel.Blockly;
using CodeModel.Blockly.Models;
using SandboxLib.Render;
using SandboxLib.Render._2D;
using SandboxLib.Renderers.Renderers.Manual;
using SandboxLib.Resources;
using SandboxLib.Shapes._3D;
using SandboxLib.States;
using SandboxLib.Textures;
using SandboxLib.Utilities;
using SandboxLib.Utils;
using SandboxLib.View;
using Color=Microsoft.Xna.Framework.Color;
using Plane=BEPUutilities.Plane;
using RenderTarget2D=Microsoft.Xna.Framework.Graphics.RenderTarget2D;
using Ray=BEPUutilities.Ray;
using Vector2=Microsoft.Xna.Framework.Vector2;
using Vector3=Microsoft.Xna.Framework.Vector3;
using Arisen.Renderers.Pipelines.Manual;
using Sandbox.Utilities;
using CodeModel.Blockly.Models._3d;
using SandboxLib.Renderers.Renderers.Autogen;
using System.Windows.Controls;
using System.Windows;

namespace CodeModel.Editor.Desktop.Controls 
{
	/// <summary>
	/// Eto WPF handler for MonogameSurface; the constructor makes the native control a
	/// WpfMonogameSurface, and most other members need LoadControl to have run first.
	/// </summary>
	public class MonogameSurfaceHandler : WpfFrameworkElement<ContentControl, MonogameSurface, Eto.Forms.Control.ICallback>, MonogameSurface.IMonogameSurface
	{

		#region vars

		/// <summary>
		/// Set to this in the constructor.
		/// </summary>
		public MonogameSurfaceHandler Instance;
		/// <summary>
		/// Assigned in LoadControl by casting Control; Load3dContent reads its graphics device
		/// service and events, so it must run after LoadControl.
		/// </summary>
		public WpfMonogameSurface dxSurface;

		/// <summary>
		/// Created in Load3dContent; both CalculateProjection overloads call camera.Perspective, so
		/// they need it to be non-null.
		/// </summary>
		public OldCamera camera;
		public IProjection projection;

		public Texture2D uvBackgroundTexture;
		public Texture2D whiteTex;
		public Texture2D darkBlueTex;
		/// <summary>
		/// Line-list vertex buffer built once by CreateGrid and drawn by DrawGrid.
		/// </summary>
		public VertexBuffer grid;
		/// <summary>
		/// Centres the grid on the origin and lays it flat; DrawGrid multiplies it by the
		/// selection's grid position.
		/// </summary>
		public Matrix gridDefaultWorld;
		public PointLightsCPUGPUCollection pointLightsCollection;

		/// <summary>
		/// Ray parameter T of the hit that started a grab; the goal point is kept at this distance
		/// along the moving mouse ray.
		/// </summary>
		protected float grabDistance;
		protected MotorizedGrabSpring grabber;
		protected LineDisplayObjectBase grabberGraphic;
		public MouseRay mouseRay;
		/// <summary>
		/// Width and height used to size viewports for the mouse ray, the axis widget and selection
		/// picking, instead of the device viewport.
		/// </summary>
		public int ControlWidth;
		public int ControlHeight;
		private Skybox skybox;
		
		// engines
		public LineDrawer UserGrabberDrawer;

		/// <summary>
		/// Physics box created by AddGround; DrawGrid moves it to follow the grid every frame the
		/// grid is shown.
		/// </summary>
		public BEPUphysics.Entities.Entity ground;
		public int activeBodies;

		#endregion

		#region helpers

		// point this to a master 
		// local master for test variant of block types.
		public BlocklyMasterTree master
		{
			// Null while BProject.Instance is null; the Update handler then stops after the camera
			// step, and Draw falls back to the grid view.
			get { return BProject.Instance?.Master; }
		}

		#endregion

		#region helpers

		public override Eto.Drawing.Color BackgroundColor { get; set; }
		#endregion

		#region setup

		/// <summary>
		/// Only builds the WPF control; no graphics or physics objects exist until LoadControl
		/// runs.
		/// </summary>
		public MonogameSurfaceHandler()
		{
			this.multithread = true;
			this.rayLine = new LineArrow();

			Instance = this;
			Control = new WpfMonogameSurface();
		}

		#endregion

		#region 3d

		public bool multithread;

		/// <summary>
		/// Entry point for 3D setup; the surface size is copied from the control's RenderSize
		/// before Load is called, so Load3dContent sees a loaded surface with a size.
		/// </summary>
		public void LoadControl()
		{
			var s = Control.RenderSize;
			dxSurface = Control as WpfMonogameSurface;
			dxSurface.Width = s.Width;
			dxSurface.Height = s.Height;
			ControlWidth = (int) s.Width;
			ControlHeight = (int) s.Height;
			dxSurface.Load();
			// Do the load
			Load3dContent();
		}

		/// <summary>
		/// The order matters: DI registrations come before the camera and grid that import the
		/// device, the physics space comes before AddGround and the grabber that add to it, and the
		/// surface events are hooked last so that no handler runs against a half-built state.
		/// </summary>
		public void Load3dContent()
		{
			var size = Control.RenderSize;

			// setup contexts
			var device = DI.Import<GraphicsDevice>();

			// this make everything work, if we have to look up graphics service from device it will fail.
			ServiceContainer serviceContainer = new ServiceContainer();
			// The same container is later passed to InstancedModelDrawer, so both it and the
			// ContentManager get the surface's device service.
			serviceContainer.AddService<IGraphicsDeviceService>(dxSurface._graphicsDeviceService);
			// Content is loaded from a "Content" folder beside the executing assembly.
			var content = new ContentManager(serviceContainer, Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Content"));

			// Every registration here passes typeof(GraphicsDevice) as the second argument, and
			// later DI.Import calls such as those for ForwardRenderer, RenderPipeline and
			// SpriteRenderer depend on these entries.
			DI.Register(content, typeof(GraphicsDevice));
			DI.Register(new ResourceManager(), typeof(GraphicsDevice));

			var renderer = new ForwardRenderer(device);
			DI.Register(renderer, typeof(GraphicsDevice));
			// One ForwardRenderer instance is shared by DI, Ragdoll.VisRenderer and Vis.Renderer.
			Ragdoll.VisRenderer = renderer;

			var msgRenderer = new SkinnedEffectRenderer(device);
			DI.RegisterInterface(typeof(IMessageRenderer), msgRenderer, typeof(GraphicsDevice));

			var pipeline = new CodeModelPipeline(device);
			DI.RegisterInterface(typeof(RenderPipeline), pipeline, typeof(GraphicsDevice));
			DI.Register(new BlankTexture(), typeof(GraphicsDevice));
			DI.Register(new SpriteRenderer(), typeof(GraphicsDevice));
			Vis.Renderer = renderer;

			// engines
			camera = OldCamera.Default(device, null, Vector3.UnitY);
			camera.AssignKeyBindingsForModelViewer();
			// Acceleration of 4000 and velocity of 1000 per axis suit the large scale of the
			// scene, where grid cells are 100 units wide.
			camera.Acceleration = new Vector3(4) * 1000;
			camera.Velocity = new Vector3(1) * 1000;
			camera.OrbitMinZoom = float.MaxValue;
			camera.OrbitMaxZoom = float.MinValue;
			camera.OrbitOffsetDistance = 1300;
			camera.ClickAndDragMouseRotation = true;
			camera.MouseWheelSpeed = 50;
			camera.LookAt(Vector3.UnitZ, Vector3.Zero, Vector3.Up);
			camera.CurrentBehavior = Camera.Behavior.Orbit;
			// Uses the size at load time; DxSurface_SizeChanged rebuilds the projection after any
			// later resize.
			CalculateProjection((int) size.Width, (int) size.Height);
			dxSurface.SizeChanged += DxSurface_SizeChanged;

			// Render data
			BProject.CreateTextures(device);
			// Textures made by BProject.CreateTextures are kept here for bones, contours and
			// wireframe drawing.
			whiteTex = BProject.whiteTex;
			darkBlueTex = BProject.darkBlueTex;
			skybox = new Skybox(content);

			BEPUutilities.Threading.ParallelLooper looper = new BEPUutilities.Threading.ParallelLooper();

			// One looper thread is added for each processor when there is more than one, so eight
			// processors give eight threads and a single processor gives none.
			if (Environment.ProcessorCount > 1)
			{
				for (int p = 0; p < Environment.ProcessorCount; p++)
				{
					looper.AddThread();
				}
			}
			BProject.PhysicsWorld = new BEPUphysics.Space(looper);
			BProject.PhysicsWorld.ForceUpdater.Gravity = new Vector3(0, -9.81f, 0);
			
			// Gravity is scaled by 20, so -9.81 becomes -196.2 along Y, and the same factor is
			// passed to PhysicsConfigurationHelper.ApplyScale.
			float scale = 20;
			BProject.PhysicsWorld.ForceUpdater.Gravity *= scale;
			PhysicsConfigurationHelper.ApplyScale(BProject.PhysicsWorld, scale);
			
			DI.Register(BProject.PhysicsWorld, typeof(GraphicsDevice));

			// CreateGrid needs the registered device and AddGround needs PhysicsWorld, which is
			// why both run here.
			CreateGrid();
			AddGround();

			BProject.ModelDrawer = new BEPUphysicsDrawer.Models.InstancedModelDrawer(device, serviceContainer);
			BProject.ConstraintDrawer = new LineDrawer(device);

			UserGrabberDrawer = new LineDrawer(device);
			// Maps the spring type to its display type so that UserGrabberDrawer.Add can return a
			// graphic for the grabber.
			UserGrabberDrawer.DisplayTypes.Add(typeof(MotorizedGrabSpring),
				typeof(DisplayMotorizedGrabSpring));
			grabber = new MotorizedGrabSpring();
			grabberGraphic = UserGrabberDrawer.Add(grabber);
			// Kept hidden until UpdatePhysics starts a grab; the spring itself stays in the space
			// between grabs.
			grabberGraphic.IsDrawing = false;
			BProject.PhysicsWorld.Add(grabber);
			// Stored once as a delegate and reused by every ray cast in UpdatePhysics.
			rayCastFilter = RayCastFilter;

			Display = new Display();
			Display.LoadContent();

			// Built with the argument 10, and AddDefaultLightRig then fills seven entries.
			pointLightsCollection = new PointLightsCPUGPUCollection(10);
			AddDefaultLightRig();

			uvBackgroundTexture = new BlankTexture(Color.CornflowerBlue * 0.75f);

			BProject.UserSelection.visSelection.LoadContent(content, camera);

			// Update drives input, camera and physics, VisualiserUpdate moves only the camera, and
			// Draw renders; SetPaintToConstantly is called after all three are attached.
			dxSurface.Update += DxSurface_Update;
			dxSurface.VisualiserUpdate += DxSurface_VisualiserUpdate;
			dxSurface.Draw += DxSurface_Draw;
			dxSurface.SetPaintToConstantly();
		}

		private Func<BroadPhaseEntry, bool> rayCastFilter;

		private void CreateGrid()
		{
			int rows = 50;
			int grid_scale = 100;

			int meters = rows * grid_scale;
			Color gridColor = Color.Gray;
			var vertices = new VertexPositionColor[(rows + 1) * 2 * 2];
			int index = 0;
			for (var i = 0; i <= rows; i++)
			{
				Color color = i == rows / 2 ? Color.Blue : gridColor;
				vertices[index] = new VertexPositionColor(new Vector3(i * grid_scale, 0, 0), color);
				index++;

				vertices[index] = new VertexPositionColor(new Vector3(i * grid_scale, meters, 0), color);
				index++;
			}
			// Second set of lines, parallel to the first axis, offset along the second.
			for (var i = 0; i <= rows; i++)
			{
				Color color = i == rows / 2 ? Color.Red : gridColor;
				vertices[index] = new VertexPositionColor(new Vector3(0, i * grid_scale, 0), color);
				index++;
				vertices[index] = new VertexPositionColor(new Vector3(meters, i * grid_scale, 0), color);
				index++;
			}
			this.grid = new VertexBuffer(DI.Import<GraphicsDevice>(), typeof (VertexPositionColor), vertices.Length, BufferUsage.None);
			this.grid.SetData(vertices);
			// XNA applies the left matrix first: the grid is shifted by -2500 on X and Y so its
			// centre is at the origin, then rotated 90 degrees about X to move it from the XY
			// plane into the XZ plane.
			gridDefaultWorld = 
				Matrix.CreateTranslation(-meters / 2, -meters / 2, 0) *
				Matrix.CreateRotationX((float) Math.PI / 2);
		}

		/// <summary>
		/// WPF sizes are doubles and are truncated to int, so a width of 800.7 becomes 800.
		/// </summary>
		private void DxSurface_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			ControlWidth = (int) e.NewSize.Width;
			ControlHeight = (int) e.NewSize.Height;
			CalculateProjection(ControlWidth, ControlHeight);
		}

		/// <summary>
		/// Replaces the projection object and pushes its matrix into the camera.
		/// </summary>
		public void CalculateProjection(int width, int height)
		{
			projection = new CustomProjection(width, height);
			camera.Perspective(projection.ProjectionMatrix);
		}

		/// <summary>
		/// Sizes the projection from the parent element instead of this control, so Control.Parent
		/// must be a FrameworkElement.
		/// </summary>
		public void CalculateProjection()
		{
			var creator = Control.Parent as FrameworkElement;
			var size = creator.RenderSize;
			projection = new CustomProjection((int) size.Width, (int) size.Height);
			camera.Perspective(projection.ProjectionMatrix);
		}

		#endregion

		/// <summary>
		/// Seven white lights surround the origin, each with radius 10000. The normalised ones sit
		/// 1000 units away, the forward-up one about 1414 away, and the back-down one about 1803
		/// away (1000 back, 1500 down).
		/// </summary>
		public void AddDefaultLightRig()
		{
			const int dim = 1000;
			AddLight(new PointLightInstance()
			{
				Diffuse = Color.White.ToVector4(),
				Position = Vector3.Normalize(Vector3.Left + Vector3.Forward) * dim,
				Radius = 10000,
				Intensity = 1
			});
			AddLight(new PointLightInstance()
			{
				Diffuse = Microsoft.Xna.Framework.Color.White.ToVector4(),
				Position = Vector3.Normalize(Vector3.Right + Vector3.Forward) * dim,
				Radius = 10000,
				Intensity = 1
			});
			AddLight(new PointLightInstance()
			{
				Diffuse = Microsoft.Xna.Framework.Color.White.ToVector4(),
				Position = Vector3.Forward * dim + Vector3.Up * dim,
				Radius = 10000,
				Intensity = 1,
			});
			AddLight(new PointLightInstance()
			{
				Diffuse = Microsoft.Xna.Framework.Color.White.ToVector4(),
				Position = Vector3.Normalize(Vector3.Backward) * dim,
				Radius = 10000,
				Intensity = 1
			});
			AddLight(new PointLightInstance()
			{
				Diffuse = Microsoft.Xna.Framework.Color.White.ToVector4(),
				Position = Vector3.Backward * dim + Vector3.Down * (dim * 1.5f),
				Radius = 10000,
				Intensity = 1,
			});
			AddLight(new PointLightInstance()
			{
				Diffuse = Microsoft.Xna.Framework.Color.White.ToVector4(),
				Position = Vector3.Normalize(Vector3.Left) * dim,
				Radius = 10000,
				Intensity = 1
			});
			AddLight(new PointLightInstance()
			{
				Diffuse = Microsoft.Xna.Framework.Color.White.ToVector4(),
				Position = Vector3.Right * dim,
				Radius = 10000,
				Intensity = 1
			});
		}

		/// <summary>
		/// Appends to the CPU buffer, counts one more enabled light, and pulls the minimum enabled
		/// index down to the new light's slot if that slot is lower; after the first add,
		/// FilledLength is 1, so the index becomes min(0, previous).
		/// </summary>
		private void AddLight(PointLightInstance light)
		{
			pointLightsCollection.CPUBuffer.Add(light);
			pointLightsCollection.LightsEnabledThisFrame++;
			pointLightsCollection.LightsEnabledThisFrameMinIndex = Math.Min(pointLightsCollection.CPUBuffer.FilledLength - 1, pointLightsCollection.LightsEnabledThisFrameMinIndex);
		}

		/// <summary>
		/// Shifts every light by newCenter - oldCenter, so with the old centre at the origin and
		/// the new one at (10,0,0), a light at (1000,0,0) moves to (1010,0,0); each entry is read,
		/// changed and stored back through the indexer.
		/// </summary>
		public void UpdateLightPositions(Vector3 oldCenter, Vector3 newCenter)
		{
			for (int i = 0; i < pointLightsCollection.CPUBuffer.FilledLength; i++)
			{
				var light = pointLightsCollection.CPUBuffer[i];
				light.Position = light.Position - oldCenter + newCenter;
				pointLightsCollection.CPUBuffer[i] = light;
			}
			// Marks the whole buffer, from index 0 to FilledLength, as enabled for this frame so
			// the moved lights are all taken up.
			pointLightsCollection.LightsEnabledThisFrameMinIndex = 0;
			pointLightsCollection.LightsEnabledThisFrame = pointLightsCollection.CPUBuffer.FilledLength;
		}

		#region rendering

		/// <summary>
		/// The camera always updates; input, physics, master and selection updates need a master,
		/// and selection picking runs after the lock is released.
		/// </summary>
		private void DxSurface_Update(object sender, UpdateEventArgs e)
		{
			lock (BProject.UserSelection.UpdateRenderLock)
			{
				// TextVis's shared effect receives the camera matrices here every frame, after the
				// camera has moved.
				camera.Update(e.Elapsed, e.InputHandler.Mouse.curState, e.InputHandler.Keyboard.curState);

				TextVis.dumbCameraPosition = camera.Position;
				TextVis.dumbBasicEffect.View = camera.ViewMatrix;
				TextVis.dumbBasicEffect.Projection = camera.ProjectionMatrix;


				Display.Update();


				// Input handling goes here
				if (master == null)
				{
					// Returning inside the lock also skips the selection picking below, since the
					// method ends here.
					return;
				}

				if (BProject.UserSelection.Vis != null)
				{
					// Plus and minus step the selected visualisation forwards or backwards; minus
					// is only checked when plus was not pressed.
					if (e.InputHandler.Keyboard.WasPressed(Keys.OemPlus))
					{
						BProject.UserSelection.Vis.MoveNext();
					}
					else if (e.InputHandler.Keyboard.WasPressed(Keys.OemMinus))
					{
						BProject.UserSelection.Vis.MovePrev();
					}
				}




				UpdateDisplayText();


				// The ray is created on the first update that has a master and is only refreshed
				// on later frames, using a viewport sized to the control.
				if (mouseRay == null)
				{
					mouseRay = new MouseRay(e.InputHandler.Mouse, camera, camera, e.GraphicsDevice);
				}
				else
				{

					var vp = e.GraphicsDevice.Viewport;
					vp.Width = ControlWidth;
					vp.Height = ControlHeight;
					mouseRay.UpdateMouseRay(vp);

				}
				// Physics steps before master.OnUpdate and the selection update, so both see this
				// frame's body positions.
				UpdatePhysics(e);
				master.OnUpdate();
				BProject.UserSelection.Update();
			}

			// Picking is skipped while the master reports a running task.
			if (!master.TaskIsRunning())
			{
				BProject.UserSelection.visSelection.UpdateSelection(mouseRay, e.InputHandler.Keyboard, ControlWidth,
					ControlHeight);
			}
		}

		/// <summary>
		/// Camera-only update that keeps TextVis in step, without physics or selection work.
		/// </summary>
		private void DxSurface_VisualiserUpdate(object sender, UpdateEventArgs e)
		{
			camera.Update(e.Elapsed, e.InputHandler.Mouse.curState, e.InputHandler.Keyboard.curState);

			TextVis.dumbCameraPosition = camera.Position;
			TextVis.dumbBasicEffect.View = camera.ViewMatrix;
			TextVis.dumbBasicEffect.Projection = camera.ProjectionMatrix;
		}

		private void UpdateDisplayText()
		{
		}

		public Display Display { get; private set; }

		/// <summary>
		/// The body and constraint drawers update only when bodies are shown; if either throws, the
		/// method returns and this frame's physics step and grab handling are skipped. The space
		/// steps by Atom.ElapsedSecs, not by e.Elapsed.
		/// </summary>
		private void UpdatePhysics(UpdateEventArgs e)
		{
			if (BProject.ShowPhysicsBodies)
			lock (BProject.UserSelection.UpdateRenderLock)
			{
				try
				{
					BProject.ModelDrawer.Update();
					BProject.ConstraintDrawer.Update();
				}
				catch
				{
					return;
				}
			}

			if (!BProject.PhysicsEnabled)
			{
				return;
			}
			BProject.PhysicsWorld.Update(Atom.ElapsedSecs);

			// Three cases: a press with no grab casts a ray to start one, a held button moves the
			// goal point along the ray, and a release drops the grabbed body.
			if (e.InputHandler.Mouse.curState.LeftButton == ButtonState.Pressed && !grabber.IsGrabbing)
			{
				RayCastResult result;
				// Casts up to 1,000,000 units and passes each candidate through RayCastFilter.
				if (BProject.PhysicsWorld.RayCast(mouseRay.Ray, 1000000,
					rayCastFilter, out result))
				{
					var entityCollidable = result.HitObject as BEPUphysics.BroadPhaseEntries.MobileCollidables.EntityCollidable;
					if (entityCollidable != null)
					{
						//We can only grab dynamic objects.
						if (entityCollidable.Entity.IsDynamic)
						{
							grabber.Setup(entityCollidable.Entity, result.HitData.Location);
							grabberGraphic.IsDrawing = true;
							//Recall that time of impact for a ray is in units of the ray's direction's length.
							grabDistance = result.HitData.T;
						}
					}
				}
			}
			else if (e.InputHandler.Mouse.curState.LeftButton == ButtonState.Pressed && grabber.IsUpdating)
			{
				//Move the point around by adjusting the position of the grabbing point.
				grabber.GoalPosition = mouseRay.Ray.Position +
				                       mouseRay.Ray.Direction * grabDistance;
			}
			else if (e.InputHandler.Mouse.curState.LeftButton == ButtonState.Released && grabber.IsUpdating)
			{
				grabber.Release();
				grabberGraphic.IsDrawing = false;
			}
		}

		private bool RayCastFilter(BroadPhaseEntry entry)
		{
			// Keeps entries whose personal rule is Normal or earlier in the CollisionRule enum, so
			// entries set to later rules are ignored by the grab ray.
			return entry.CollisionRules.Personal <= CollisionRule.Normal;
		}

		/// <summary>
		/// A 10000 by 10000 box that is 20 units thick; DrawGrid places its centre 10 below the
		/// grid origin, so its top face lies level with the grid.
		/// </summary>
		public void AddGround()
		{
			float width = 10000;
			float height = 20;
			float length = 10000;
			ground = new BEPUphysics.Entities.Prefabs.Box(Vector3.Zero, width, height, length);
			ground.Tag = "Ground";
			BProject.PhysicsWorld.Add(ground);
		}

		private void HandlePhysicsInput(UpdateEventArgs e)
		{
		}

		/// <summary>
		/// Unprojects the screen point at depths 0 and 1 with the camera matrices and returns the
		/// far point minus the near point, which is a direction that is not normalised.
		/// </summary>
		private Vector3 RayTo(GraphicsDevice device, int x, int y)
		{
			var nearsource = new Vector3( x, y, 0);
			var farsource = new Vector3((float)x, (float)y, 1.0f);

			var world = Matrix.Identity;

			var nearPoint = device.Viewport.Unproject(nearsource, camera.ProjectionMatrix, camera.ViewMatrix, world);

			var farPoint = device.Viewport.Unproject(farsource, camera.ProjectionMatrix, camera.ViewMatrix, world);

			return farPoint - nearPoint;
		}

		/// <summary>
		/// The frame is cleared, the skybox drawn, then one of three content branches runs, and the
		/// Atom visualisations and Display overlay are drawn in every case.
		/// </summary>
		private void DxSurface_Draw(object sender, DrawEventArgs e)
		{
			var renderer = DI.Import<ForwardRenderer>();

			lock (BProject.UserSelection.UpdateRenderLock)
			{
				e.GraphicsDevice.Clear(Color.Black);
				DrawSkybox();
				// Visible transform visualisations or a missing master both give the simple view:
				// grid and axis widget in render pass 0.
				if (TransformVisualisations.Visible)
				{
					renderer.Render(0, r =>
					{
						r.ShaderGlobal_Alpha = 1;
						r.ShaderGlobal_ViewProjection = camera.ViewProjectionMatrix;
						r.ShaderGlobal_World = Matrix.Identity;
						DrawGrid(r);
						DrawAxisWidget(r);
					});
				}
				else if (master == null)
				{
					renderer.Render(0, r =>
					{
						r.ShaderGlobal_Alpha = 1;
						r.ShaderGlobal_ViewProjection = camera.ViewProjectionMatrix;
						r.ShaderGlobal_World = Matrix.Identity;
						DrawGrid(r);
						DrawAxisWidget(r);
					});
				}
				else
				{
					// Exceptions from model drawing are dropped, so the visualisations and overlay
					// below still draw that frame.
					try
					{
						Draw3dModelAndUVQuad(e);
					}
					catch
					{
						// do nothing
					}
				}

				Atom.DrawVisualisations(renderer);

				Display.Draw();
			}
		}

		/// <summary>
		/// Drawn first with depth testing off, so all later geometry covers it.
		/// </summary>
		private void DrawSkybox()
		{
			if (BProject.ShowSkybox)
			DI.Import<ForwardRenderer>().WithStates(BlendState.Opaque, DepthStencilState.None, RasterizerState.CullNone, () =>
			{
				skybox.Draw(camera.ViewMatrix, camera.ProjectionMatrix, camera.Position);
			});
		}

		/// <summary>
		/// The render target is set first; pass 0 draws the lit fill model, and pass 1 draws the
		/// overlays, grid, selection and axis widget; the text comes last.
		/// </summary>
		private void Draw3dModelAndUVQuad(DrawEventArgs e)
		{
			var pipeline = DI.Import<RenderPipeline>() as CodeModelPipeline;
			pipeline.ResetStage();
			CreateOutputRTIfNeeded(pipeline);

			pipeline.Render(0,
				r =>
				{
					pipeline.skinnedRenderer.SkinnedEffect.CurrentTechnique.Passes[0].Apply();
					r.ShaderGlobal_Alpha = 1;
					r.ShaderGlobal_View = camera.ViewMatrix;
					r.ShaderGlobal_Projection = camera.ProjectionMatrix;
					r.ShaderGlobal_World = Matrix.Identity;
					pipeline.skinnedRenderer.SkinnedEffect.EnableDefaultLighting();

					// The fill model is hidden while a visualisation is selected.
					if (BProject.UserSelection.Vis == null && BProject.ShowFillModel)
					{
						BProject.DrawFillModel(r);
					}
				});

			pipeline.Render(1,
				r =>
				{
					r.ShaderGlobal_Alpha = 1;
					r.ShaderGlobal_ViewProjection = camera.ViewProjectionMatrix;
					// Priority is UV map, then the selected visualisation, then the normal
					// overlays; only the last branch draws the grid, physics bodies, bones and
					// grabber.
					if (BProject.ShowUVMap)
					{
						DrawUVMap(r);
					}
					else if (BProject.UserSelection.Vis != null)
					{
						BProject.UserSelection.Vis.Render(r, Display.font2);
					}
					else
					{

						if (BProject.ShowWireFrame)
						{
							DrawWireframeModel(r);
						}
						if (BProject.ShowContours)
						{
							DrawContourModel(r);
						}
						if (BProject.ShowUVSeams)
						{
							DrawUVSeams(r);
						}
						if (BProject.ShowPhysicsBodies)
						{
							DrawPhysicsBodies(r);
						}
						DrawGrid(r);

						if (BProject.ShowBones)
						{
							DrawBones(r);
						}
						UserGrabberDrawer.Update();
						UserGrabberDrawer.Draw(camera.ViewMatrix, camera.ProjectionMatrix);
						

						// This fills in the info panel, needed for later
						BProject.UserSelection.Render(r);
						// Picking highlights use the same control-sized viewport as the mouse ray.
						BProject.UserSelection.visSelection.Render(r, mouseRay, ControlWidth, ControlHeight);
					}
					// The axis widget is drawn in pass 1 whichever branch ran.
					DrawAxisWidget(r);
				});

			DrawText();
		}

		/// <summary>
		/// Vertex and face counts are drawn at x 12, on rows at y 12 and y 37.
		/// </summary>
		private void DrawText()
		{
			// render text
			var renderer = DI.Import<SpriteRenderer>();
			renderer.DrawSection(SpriteEffectState.Default, () =>
			{
				// Render Vertex and Face Count
				var sb = renderer.Batch;
				var y = 12f;
				sb.DrawString(Display.font2, string.Format("{0} Vertices", BProject.VertexCount),
					new Vector2(12, y), Color.DimGray);
				y += 25;
				sb.DrawString(Display.font2, string.Format("{0} Faces", BProject.FaceCount),
					new Vector2(12, y), Color.DimGray);
			});
		}

		/// <summary>
		/// Monitor locks are reentrant, so taking UpdateRenderLock again inside Draw's lock does
		/// not block; drawing exceptions are dropped.
		/// </summary>
		private void DrawPhysicsBodies(IMessageRenderer r)
		{
		
			lock (BProject.UserSelection.UpdateRenderLock)
			{
				try
				{
					BProject.ModelDrawer.Draw(camera.ViewMatrix, camera.ProjectionMatrix);
					BProject.ConstraintDrawer.Draw(camera.ViewMatrix, camera.ProjectionMatrix);
				}
				catch
				{
				}
			}
		}

		private static void CreateOutputRTIfNeeded(CodeModelPipeline pipeline)
		{
			// Directs the skinned renderer's output to the drawing surface's render target on
			// every frame.
			pipeline.skinnedRenderer.OutputRenderTarget = DrawingSurface.Instance._renderTarget;
		}

		private void DrawBones(IMessageRenderer renderer)
		{
			renderer.ShaderGlobal_Texture = whiteTex;
			BProject.UserSelection.RenderModels.ForEach(x => x.Rig.Render(renderer));
		}

		private static void DrawUVMap(IMessageRenderer renderer)
		{
			// The UV map uses a skinned shader variant, so a bones array is bound even though
			// there are no bones.
			renderer.SetShaderVariant(ShaderVariants.SKINNED_DEFAULT_ALPHA_WITHOUT_IMPOSTER_LIGHTING);
			renderer.Set_ShaderGlobal_BonesArray(ref emptyBonesArray);
			BProject.UserSelection.RenderUVMap(renderer);
		}

		private void DrawContourModel(IMessageRenderer renderer)
		{

			renderer.ShaderGlobal_Texture = whiteTex;
			BProject.UserSelection.RenderModels.ForEach(x => x.RenderEdges(renderer));
		}

		private static void DrawUVSeams(IMessageRenderer renderer)
		{
			BProject.UserSelection.RenderModels.ForEach(x => x.RenderSeams(renderer));
		}

		private void DrawWireframeModel(IMessageRenderer renderer)
		{
			// Models are drawn with the wireframe-bias rasterizer state and the white texture.
			renderer.WithStates(null, null, RasterizerStates.WireFrameBias, () =>
			{
				foreach (var m in BProject.UserSelection.RenderModels)
				{
					m.odeModel.OdeType.Texture = whiteTex;
					m.odeModel.Draw(renderer);
				}
			});
		}

		private void DrawGrid(IMessageRenderer r)
		{
			if (!BProject.ShowGrid)
			{
				return;
			}

			r.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullNone, () =>
			{
				r.SetShaderVariant(ShaderVariants.BASIC_DEFAULT);
				// The default grid transform is followed by the selection's grid position, and the
				// ground box tracks the result's translation.
				var world = gridDefaultWorld * BProject.UserSelection.GridPosition;
				r.Set_ShaderGlobal_World(ref world);
				r.Device.SetVertexBuffer(grid);
				r.EachShaderPassApply(()=>
				{
					// The primitive count is half the vertex count, 204 / 2 = 102 lines.
					r.Device.DrawPrimitives(PrimitiveType.LineList, 0, grid.VertexCount / 2);
                });
				// update origin position
				ground.Position = world.Translation - new Vector3(0, 10, 0);
			});
		}

		/// <summary>
		/// The viewport is resized to the control before the widget is drawn.
		/// </summary>
		private void DrawAxisWidget(IMessageRenderer r)
		{
			var vp = r.Device.Viewport;
			vp.Width = ControlWidth;
			vp.Height = ControlHeight;
			AxisWidget.DrawAxisWidget(r, vp, camera.ProjectionMatrix, camera.ViewMatrix);
		}

		/// <summary>
		/// FXAA settings read by LoadFXAA and DrawFXAA; useQuality chooses the PC technique over
		/// the console one.
		/// </summary>
		private bool useFXAA = true;
		private bool useQuality = true;
		private float consoleEdgeSharpness = 8f;
		private float consoleEdgeThreshold = 0.125f;
		private float consoleEdgeThresholdMin = 0.05f;
		private float fxaaQualitySubpix = 1f;
		private float fxaaQualityEdgeThreshold = 0.2f;
		private float fxaaQualityEdgeThresholdMin = 0.9f;
		public Effect fxaaEffect;
		private LineArrow rayLine;

		/// <summary>
		/// Chooses the technique and sets its fixed tuning parameters once; DrawFXAA then sets the
		/// values that depend on the scene size.
		/// </summary>
		public void LoadFXAA(ContentManager content)
		{
			fxaaEffect = content.Load<Effect>("fxaa");

			if (!useQuality)
			{
				fxaaEffect.CurrentTechnique = fxaaEffect.Techniques["ppfxaa_Console"];
				fxaaEffect.Parameters["ConsoleEdgeSharpness"].SetValue(this.consoleEdgeSharpness);
				fxaaEffect.Parameters["ConsoleEdgeThreshold"].SetValue(this.consoleEdgeThreshold);
				fxaaEffect.Parameters["ConsoleEdgeThresholdMin"].SetValue(this.consoleEdgeThresholdMin);
			}
			else
			{
				fxaaEffect.CurrentTechnique = fxaaEffect.Techniques["ppfxaa_PC"];
				fxaaEffect.Parameters["fxaaQualitySubpix"].SetValue(this.fxaaQualitySubpix);
				fxaaEffect.Parameters["fxaaQualityEdgeThreshold"].SetValue(this.fxaaQualityEdgeThreshold);
				fxaaEffect.Parameters["fxaaQualityEdgeThresholdMin"].SetValue(this.fxaaQualityEdgeThresholdMin);
			}
		}


		/// <summary>
		/// The scene's inverse size is passed to the shader, so a 1920 by 1080 target gives 1/1920
		/// and 1/1080; the console path also gets offsets of ±2 and 8 or -4 texels.
		/// </summary>
		public void DrawFXAA(RenderTarget2D scene)
		{
			var sb = DI.Import<SpriteRenderer>();
			if (useFXAA)
			{
				float w, h;
				w = scene.Width;
				h = scene.Height;
				fxaaEffect.Parameters["invViewportWidth"].SetValue(1f / w);
				fxaaEffect.Parameters["invViewportHeight"].SetValue(1f / h);
				if (!useQuality)
				{
					var ConsoleOpt1 = new Vector4(-2f / w, -2f / h, 2f / w, 2f / h);
					var ConsoleOpt2 = new Vector4(8f / w, 8f / h, -4f / w, -4f / h);
					
					fxaaEffect.Parameters["ConsoleOpt1"].SetValue(ConsoleOpt1);
					fxaaEffect.Parameters["ConsoleOpt2"].SetValue(ConsoleOpt2);
				}
				fxaaEffect.Parameters["texScreen"].SetValue(scene);
				fxaaEffect.CurrentTechnique.Passes[0].Apply();
				sb.DrawSection(SpriteEffectState.Default, ()=>
					sb.Batch.Draw(scene, new Rectangle(0, 0, scene.Width, scene.Height), Color.White));
			}
			else
			{
				sb.DrawSection(SpriteEffectState.Default, ()=>
					sb.Batch.Draw(scene, new Rectangle(0, 0, scene.Width, scene.Height), Color.White));
			}
		}

		#endregion

		#region Debug Views
		/// <summary>
		/// Point sampling with no depth test shows each target's raw texels without filtering.
		/// </summary>
		private SpriteEffectState debugState = new SpriteEffectState()
		{
			SpriteSortMode = SpriteSortMode.Deferred,
			BlendState = BlendState.NonPremultiplied,
			SamplerState = SamplerState.PointClamp,
			DepthStencilState = DepthStencilState.None,
			RasterizerState = RasterizerState.CullNone
		};

		/// <summary>
		/// Allows debugging allows the user to turn on Color, Depth, Normal maps
		/// and Light maps at their discretion
		/// </summary>
		public void Debug_DrawAllMaps(DeferredRenderer ren, RenderTarget2D topLeft = null, RenderTarget2D topRight = null, RenderTarget2D btmLeft = null, RenderTarget2D btmRight = null)
		{
			// Each null argument falls back to a target of the deferred renderer, and the right
			// and lower quadrants start 5 pixels past the half-size mark; on a 1280 by 720
			// viewport that is x 645 and y 365.
			var dev = DI.Import<GraphicsDevice>();
			var sb = DI.Import<SpriteRenderer>();
			int halfWidth = dev.Viewport.Width / 2;
			int halfHeight = dev.Viewport.Height / 2;
			sb.DrawSection(debugState, () =>
			{
				sb.Batch.Draw(topLeft ?? ren.colourRT, new Rectangle(0, 0, halfWidth, halfHeight), Color.White);
				sb.Batch.Draw(btmLeft ?? ren.normalRT, new Rectangle(0, halfHeight + 5, halfWidth, halfHeight), Color.White);
				sb.Batch.Draw(topRight ?? ren.depthRT, new Rectangle(halfWidth + 5, 0, halfWidth, halfHeight), Color.White);
				sb.Batch.Draw(btmRight ?? ren.lightRT, new Rectangle(halfWidth + 5, halfHeight + 5, halfWidth, halfHeight), Color.White);
			});
		}
		#endregion

		#region Dummy bones to avoid crash

		/// <summary>
		/// Eight identity matrices are bound by DrawUVMap for the skinned variant.
		/// </summary>
		static Matrix[] emptyBonesArray = {Matrix.Identity, Matrix.Identity, Matrix.Identity, Matrix.Identity, Matrix.Identity,
							   Matrix.Identity, Matrix.Identity, Matrix.Identity};

		#endregion

	}
}
