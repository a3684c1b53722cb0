// Stand-in for the MonoPunk engine (not served), written on MonoGame from what its callers use:
// a world of entities updated each frame, whose additions and removals take effect at the end of
// the frame; hitbox collisions; images, sprite-sheet frames and tiled backdrops; textures loaded
// once by file name. Without a running engine no texture is loaded and nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Dabrorius.MonoPunk
{
    /// <summary>
    /// Each Update reads the keyboard, sets Elapsed, starts a world set through MP.CurrentWorld
    /// (Begin, then its pending list changes), updates the current world's entities over a
    /// snapshot, and then applies removals before additions. Draw clears to black, draws the
    /// world's added graphics ordered by layer, then each entity's graphic. Textures are read from
    /// files beside the program and cached by name; they are null before the graphics device
    /// exists, and every graphic skips a null texture. Collide tests axis-aligned hitboxes shifted
    /// by their origins.
    /// </summary>
    public class Engine : Game
    {
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static Engine instance;
        readonly GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;

        public Engine(int width, int height)
        {
            instance = this;
            graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = width, PreferredBackBufferHeight = height };
        }

        /// <summary>A PNG beside the program, loaded once; null while no engine draws.</summary>
        public static Texture2D EmbeddFile(string fileName)
        {
            if (instance?.GraphicsDevice == null)
                return null;
            if (!textures.TryGetValue(fileName, out var texture))
                textures[fileName] = texture = Texture2D.FromFile(instance.GraphicsDevice, Path.Combine(AppContext.BaseDirectory, fileName));
            return texture;
        }

        protected override void LoadContent() => spriteBatch = new SpriteBatch(GraphicsDevice);

        protected override void Update(GameTime gameTime)
        {
            Input.Update(Keyboard.GetState());
            MP.Elapsed = gameTime.ElapsedGameTime.TotalSeconds;
            MP.SwitchWorld();
            MP.CurrentWorld?.Update();
            MP.CurrentWorld?.UpdateLists();
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice.Clear(Color.Black);
            spriteBatch.Begin(samplerState: SamplerState.PointClamp);
            MP.CurrentWorld?.Render(spriteBatch, GraphicsDevice.Viewport);
            spriteBatch.End();
            base.Draw(gameTime);
        }
    }

    public static class MP
    {
        static readonly Random random = new Random();
        static World current, next;

        /// <summary>The world being run; one that is set starts, with Begin, at the next frame.</summary>
        public static World CurrentWorld
        {
            get => current;
            set => next = value;
        }

        /// <summary>Seconds since the previous frame.</summary>
        public static double Elapsed { get; set; }

        public static int Rand(int amount) => amount <= 0 ? 0 : random.Next(amount);

        public static float Degs2Rad(float degrees) => degrees * (float)Math.PI / 180;

        /// <summary>Starts a world that was set, as at the start of a frame.</summary>
        public static void SwitchWorld()
        {
            if (next == null)
                return;
            current = next;
            next = null;
            current.Begin();
            current.UpdateLists();
        }
    }

    public static class Input
    {
        static KeyboardState previous, now;

        internal static void Update(KeyboardState state)
        {
            previous = now;
            now = state;
        }

        /// <summary>Down in this frame, up in the previous one.</summary>
        public static bool Pressed(Keys key) => now.IsKeyDown(key) && previous.IsKeyUp(key);
    }

    public class World
    {
        readonly List<Entity> entities = new List<Entity>();
        readonly List<Entity> adding = new List<Entity>();
        readonly List<Entity> removing = new List<Entity>();
        readonly List<Tuple<Graphic, int, int, int>> graphics = new List<Tuple<Graphic, int, int, int>>();

        public IReadOnlyList<Entity> Entities => entities;

        public virtual void Begin()
        {
        }

        public virtual void Update()
        {
            foreach (var entity in entities.ToArray())
                entity.Update();
        }

        public void Add(Entity entity) => adding.Add(entity);

        public void Remove(Entity entity) => removing.Add(entity);

        /// <summary>Removes every entity and graphic at the end of the frame.</summary>
        public void RemoveAll()
        {
            removing.AddRange(entities);
            graphics.Clear();
        }

        public void AddGraphic(Graphic graphic, int layer, int x, int y) => graphics.Add(Tuple.Create(graphic, layer, x, y));

        public int TypeCount(string type) => entities.Count(e => e.Type == type);

        /// <summary>Applies the removals, then the additions, of this frame.</summary>
        public void UpdateLists()
        {
            foreach (var entity in removing)
                if (entities.Remove(entity))
                    entity.World = null;
            removing.Clear();
            var added = adding.ToArray();
            adding.Clear();
            foreach (var entity in added)
            {
                entities.Add(entity);
                entity.World = this;
                entity.Added();
            }
        }

        internal void Render(SpriteBatch batch, Viewport viewport)
        {
            foreach (var graphic in graphics.OrderBy(g => g.Item2))
                graphic.Item1?.Draw(batch, new Vector2(graphic.Item3, graphic.Item4), viewport);
            foreach (var entity in entities)
                entity.Graphic?.Draw(batch, new Vector2(entity.X, entity.Y), viewport);
        }
    }

    public class Entity
    {
        int hitboxWidth, hitboxHeight, originX, originY;

        public float X { get; set; }
        public float Y { get; set; }
        public string Type { get; set; }
        public Graphic Graphic { get; set; }
        public World World { get; internal set; }

        public Entity(float x = 0, float y = 0)
        {
            X = x;
            Y = y;
        }

        public void setHitbox(int width, int height, int originX = 0, int originY = 0)
        {
            hitboxWidth = width;
            hitboxHeight = height;
            this.originX = originX;
            this.originY = originY;
        }

        /// <summary>
        /// The first other entity of the type whose hitbox overlaps this one's placed at (x, y).
        /// </summary>
        public Entity Collide(string type, float x, float y)
        {
            var left = x - originX;
            var top = y - originY;
            return World?.Entities.FirstOrDefault(other => other != this && other.Type == type
                && left < other.X - other.originX + other.hitboxWidth && other.X - other.originX < left + hitboxWidth
                && top < other.Y - other.originY + other.hitboxHeight && other.Y - other.originY < top + hitboxHeight);
        }

        public virtual void Added()
        {
        }

        public virtual void Update()
        {
        }
    }

    public abstract class Graphic
    {
        internal abstract void Draw(SpriteBatch batch, Vector2 position, Viewport viewport);
    }

    public class Image : Graphic
    {
        readonly Texture2D texture;

        public Image(Texture2D texture) => this.texture = texture;

        internal override void Draw(SpriteBatch batch, Vector2 position, Viewport viewport)
        {
            if (texture != null)
                batch.Draw(texture, position, Color.White);
        }
    }

    /// <summary>Frames of a sheet, in rows of frameWidth x frameHeight cells.</summary>
    public class Spritemap : Graphic
    {
        readonly Texture2D texture;
        readonly int frameWidth, frameHeight;
        readonly Dictionary<string, int[]> animations = new Dictionary<string, int[]>();
        int[] playing = { 0 };

        public Spritemap(Texture2D texture, int frameWidth, int frameHeight)
        {
            this.texture = texture;
            this.frameWidth = frameWidth;
            this.frameHeight = frameHeight;
        }

        /// <summary>
        /// frameRate and loop are ignored and Frame is always the first frame of the animation last
        /// played, so nothing animates in this stub, unlike MonoPunk's Spritemap, which steps
        /// through the frames at frameRate.
        /// </summary>
        public void Add(string name, int[] frames, float frameRate, bool loop) => animations[name] = frames;

        public void Play(string name) => playing = animations[name];

        public int Frame => playing[0];

        internal override void Draw(SpriteBatch batch, Vector2 position, Viewport viewport)
        {
            if (texture == null)
                return;
            var columns = Math.Max(1, texture.Width / frameWidth);
            var source = new Rectangle(Frame % columns * frameWidth, Frame / columns * frameHeight, frameWidth, frameHeight);
            batch.Draw(texture, position, source, Color.White);
        }
    }

    public class Backdrop : Graphic
    {
        readonly Texture2D texture;
        readonly bool repeatX, repeatY;

        public Backdrop(Texture2D texture, bool repeatX, bool repeatY)
        {
            this.texture = texture;
            this.repeatX = repeatX;
            this.repeatY = repeatY;
        }

        internal override void Draw(SpriteBatch batch, Vector2 position, Viewport viewport)
        {
            if (texture == null)
                return;
            for (var y = position.Y; y < (repeatY ? viewport.Height : position.Y + 1); y += texture.Height)
                for (var x = position.X; x < (repeatX ? viewport.Width : position.X + 1); x += texture.Width)
                    batch.Draw(texture, new Vector2(x, y), Color.White);
        }
    }
}
