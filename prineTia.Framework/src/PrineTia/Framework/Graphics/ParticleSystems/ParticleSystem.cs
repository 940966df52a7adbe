#region -------------------------------- USING DIRECTIVES --------------------------------

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

using PrineTia.Framework.Design;

#endregion

namespace PrineTia.Framework.Graphics.ParticleSystems
{
    /// <summary>
    /// Represents a physics simulated particle system.
    /// </summary>
    [XmlSerializable]
    public abstract class ParticleSystem : ObjectX
    {
        #region -------------------------------- TYPES --------------------------------

        #region Public Types

        /// <summary>
        /// Technique used to blend particles into the scene.
        /// </summary>
        [XmlSerializable]
        public enum BlendingTechniques
        {
            Normal,
            Additive,
        }
        
        #endregion

        #endregion
        #region -------------------------------- PROPERTIES --------------------------------

        #region Public Properties

        /// <summary>
        /// Rate at which particles are emitted into the system in particles per second.
        /// </summary>
        [Category("Particle System")]
        [Description("Rate at which particles are emitted into the system in particles per second.")]
        [DisplayName("Emittion Rate")]
        public float EmittionRate
        {
            get { return _emittionRate; }
            // The upper bound is infinity, so this clamp only raises negative rates to zero.
            set { _emittionRate = MathHelper.Clamp(value, 0, float.PositiveInfinity); }
        }

        /// <summary>
        /// Amount of time particles stay in the system in seconds.
        /// </summary>
        [Category("Particle System")]
        [Description("Amount of time particles stay in the system in seconds.")]
        [DisplayName("Lifespan")]
        public float Lifespan
        {
            get { return _lifespan; }
            set { _lifespan = MathHelper.Clamp(value, 0, float.PositiveInfinity); }
        }

        /// <summary>
        /// Size of each particle at the beginning of its lifespan.
        /// </summary>
        [Category("Particle System")]
        [Description("Size of each particle at the beginning of its lifespan.")]
        [DisplayName("Starting Size")]
        public float StartingSize
        {
            get { return _startingSize; }
            set { _startingSize = MathHelper.Clamp(value, 0, float.PositiveInfinity); }
        }

        /// <summary>
        /// Size of each particle at the end of its lifespan.
        /// </summary>
        [Category("Particle System")]
        [Description("Size of each particle at the end of its lifespan.")]
        [DisplayName("Ending Size")]
        public float EndingSize
        {
            get { return _endingSize; }
            set { _endingSize = MathHelper.Clamp(value, 0, float.PositiveInfinity); }
        }

        /// <summary>
        /// Color of each particle at the beginning of its lifespan.
        /// </summary>
        [Category("Particle System")]
        [Description("Color of each particle at the beginning of its lifespan.")]
        [DisplayName("Starting Color")]
        [Editor(typeof(XNAColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(XNAColorConverter))]
        public Color StartingColor
        {
            get { return new Color(_startingColor); }
            set { _startingColor = value.ToVector4(); }
        }

        /// <summary>
        /// Color of each particle at the end of its lifespan.
        /// </summary>
        [Category("Particle System")]
        [Description("Color of each particle at the end of its lifespan.")]
        [DisplayName("Ending Color")]
        [Editor(typeof(XNAColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(XNAColorConverter))]
        public Color EndingColor
        {
            get { return new Color(_endingColor); }
            set { _endingColor = value.ToVector4(); }
        }

        /// <summary>
        /// Rotation rate of each particle.
        /// </summary>
        [Category("Particle System")]
        [Description("Rotation rate of each particle.")]
        [DisplayName("Rotation Rate")]
        public float ParticleRotationRate
        {
            get { return _particleRotationRate; }
            set { _particleRotationRate = value; }
        }

        /// <summary>
        /// Forces acting on each particle in the system.
        /// </summary>
        [Category("Particle System")]
        [Description("Forces acting on each particle in the system.")]
        [DisplayName("Forces")]
        [Editor(typeof(ListEditor<Force>), typeof(System.Drawing.Design.UITypeEditor))]
        public List<Force> Forces
        {
            get { return _forces; }
            set
            {
                if (value == null)
                    throw new Exception("The forces list cannot be set to null.");

                // The list is stored by reference, so later changes to the caller's list change
                // the forces applied here.
                _forces = value;
            }
        }

        /// <summary>
        /// Particles used by the system.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public LinkedList<Particle> Particles
        {
            get { return _particles; }
        }

        /// <summary>
        /// Technique used to blend particles into the scene.
        /// </summary>
        [Category("Particle System")]
        [Description("Technique used to blend particles into the scene.")]
        [DisplayName("Blending Technique")]
        public BlendingTechniques BlendingTechnique
        {
            get { return _blendingTechnique; }
            set { _blendingTechnique = value; }
        }

        /// <summary>
        /// Maximum number of particles that can exist in the system at one time [1, Infinity).
        /// </summary>
        [Category("Particle System")]
        [Description("Maximum number of particles that can exist in the system at one time [1, Infinity).")]
        [DisplayName("Maximum Particles")]
        public int MaximumParticles
        {
            get { return _maximumParticles; }
            set
            {
                // Values below 1 are raised to 1. Each set allocates a fresh vertex array even
                // when the value is unchanged, and the new array stays empty until the next Update
                // fills it.
                _maximumParticles = value;

                // Make sure the number of maximum particles is valid.
                if (_maximumParticles < 1)
                    _maximumParticles = 1;

                // Rebuild the particle vertex array.
                _particleVertices = new Particle.ParticleVertex[_maximumParticles];
            }
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Random number generator.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        protected Random Rand
        {
            get { return _rand; }
        }

        #endregion

        /// <summary>
        /// Particles used by the system.
        /// </summary>
        private LinkedList<Particle> _particles = new LinkedList<Particle>();

        /// <summary>
        /// Rate that particles are emitted into the system.
        /// </summary>
        private float _emittionRate = 10;

        /// <summary>
        /// Amount of time each particle lives.
        /// </summary>
        private float _lifespan = 10;

        /// <summary>
        /// Size of the particles at the beginning of their lifespan.
        /// </summary>
        private float _startingSize = .5f;

        /// <summary>
        /// Size of the particles at the end of their lifespan.
        /// </summary>
        private float _endingSize = .5f;

        /// <summary>
        /// Color of the particles at the beginning of their lifespan.
        /// </summary>
        private Vector4 _startingColor = Vector4.One;

        /// <summary>
        /// Color of the particles at the end of their lifespan.
        /// </summary>
        private Vector4 _endingColor = Vector4.One;

        /// <summary>
        /// Alpha map used to draw the particle system.
        /// </summary>
        private Texture2D _alphaMap;

        /// <summary>
        /// Effect used to draw the particle system.
        /// </summary>
        private Effect _effect;

        /// <summary>
        /// Vertices of the particles in the simulation.
        /// </summary>
        private Particle.ParticleVertex[] _particleVertices;

        /// <summary>
        /// VertexFormat that defines the vertex composition.
        /// </summary>
        private VertexDeclaration _vertexDeclaration;

        /// <summary>
        /// Forces applied to each of the particles.
        /// </summary>
        private List<Force> _forces = new List<Force>();

        /// <summary>
        /// Used to store the number of particles to emit next update.
        /// </summary>
        private float _particlesToEmit;

        /// <summary>
        /// Rate at which each particle rotates.
        /// </summary>
        private float _particleRotationRate;

        /// <summary>
        /// Number of particles allowed to exist in the system at one time.
        /// </summary>
        private int _maximumParticles = 1000;

        /// <summary>
        /// Technique used to blend particles into the scene.
        /// </summary>
        private BlendingTechniques _blendingTechnique;

        /// <summary>
        /// Random number generator.
        /// </summary>
        private Random _rand = new Random();

        #endregion
        #region -------------------------------- METHODS --------------------------------

        #region Public Methods

        /// <summary>
        /// Default constructor.
        /// </summary>
        public ParticleSystem()
        {
            // Marks the system for depth sorting, since its blended sprites are drawn without
            // writing depth.
            IsDepthSorted = true;
            _particleVertices = new Particle.ParticleVertex[_maximumParticles];
        }

        /// <summary>
        /// Constructs a new particle system using the specified alpha map.
        /// </summary>
        /// <param name="alphaMapName">Name of the texture to use as an alpha map for the particle system.</param>
        public ParticleSystem(string alphaMapName)
            : base(alphaMapName)
        {
            IsDepthSorted = true;
            _particleVertices = new Particle.ParticleVertex[_maximumParticles];

            
        }

        public ParticleSystem(ParticleSystem particleSystem)
            : base(particleSystem)
        {
            _alphaMap = particleSystem._alphaMap;
            _effect = particleSystem._effect;
            _particles = new LinkedList<Particle>();
            // The clone starts with no live particles, so its vertex array is sized from the
            // source's limit but holds nothing until its own Update.
            _particleVertices = new Particle.ParticleVertex[particleSystem._maximumParticles];
            _vertexDeclaration = particleSystem._vertexDeclaration;
            _particlesToEmit = particleSystem._particlesToEmit;
            _emittionRate = particleSystem._emittionRate;
            _lifespan = particleSystem._lifespan;
            _startingSize = particleSystem._startingSize;
            _endingSize = particleSystem._endingSize;
            _startingColor = particleSystem._startingColor;
            _endingColor = particleSystem._endingColor;
            _particleRotationRate = particleSystem._particleRotationRate;
            _forces = new List<Force>();
            // Only the list is new. The Force objects are shared with the source, so editing a
            // force on one system affects both.
            _forces.InsertRange(0, particleSystem._forces);
            _blendingTechnique = particleSystem._blendingTechnique;
            _maximumParticles = particleSystem._maximumParticles;
            // Each copy gets its own generator, so copies do not repeat the source's random
            // sequence.
            _rand = new Random();
        }

        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            // The declaration is tied to this device and has to be rebuilt whenever content is
            // reloaded.
            _vertexDeclaration = new VertexDeclaration(device, Particle.ParticleVertex.Elements);

            // Load the particle sprite effect.
            try { _effect = content.Load<Effect>(@"Shaders\PointSprite"); }
            catch (Exception e) { throw new Exception("The point sprite effect could not be loaded.", e); }

            // Load the alpha map.
            try { _alphaMap = content.Load<Texture2D>(ContentName); }
            catch (Exception e) { throw new Exception("The alpha map named " + ContentName + " could not be loaded.", e); }
        }

        /// <summary>
        /// Content obtained from the ContentManager is shared with other users of the same asset,
        /// so it is left to the ContentManager and only the references are cleared here.
        /// </summary>
        public override void UnloadContent()
        {
            _alphaMap = null;
            _effect = null;
            if (_vertexDeclaration != null) _vertexDeclaration.Dispose();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Emits <paramref name="count"/> number of particles.
        /// </summary>
        /// <param name="count">Number of particles to emit.</param>
        protected abstract void EmitParticles(int count);

        /// <summary>
        /// Adds the specified particle to the system.
        /// </summary>
        /// <param name="particle">Particle to add.</param>
        protected void AddParticle(Particle particle)
        {
            // Add the particle.
            _particles.AddLast(particle);
        }

        #endregion

        #region Public Methods

        public override void Update(GameTime gameTime, GraphicsDevice device)
        {
            base.Update(gameTime, device);
            
            // Get the time elapsed since last update.
            float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Update the amount of particles to emit.
            _particlesToEmit += _emittionRate * elapsedTime;

            // Make sure a maximum of _maximumParticles particles exist.
            if (_particles.Count + (int)_particlesToEmit > _maximumParticles)
                _particlesToEmit = _maximumParticles - _particles.Count;

            // Emit the particles.
            EmitParticles((int)_particlesToEmit);

            // Update the number of particles to emit
            _particlesToEmit -= (int)_particlesToEmit;

            // Update each particle in the system.
            int index = 0;
            // Particles added by EmitParticles in this call are aged and written to the vertex
            // array in the same pass.
            LinkedListNode<Particle> listParticle = _particles.First;

            while (listParticle != null)
            {
                Particle particle = listParticle.Value;

                // Remove the particle from the list if it has lived
                // longer than its lifespan.
                if (particle.Age > _lifespan)
                {
                    // Get the next particle in the list.
                    LinkedListNode<Particle> tempParticle = listParticle;
                    // Advance before removing, because Next is no longer usable once the node is
                    // removed.
                    listParticle = listParticle.Next;

                    // Remove the node.
                    _particles.Remove(tempParticle);
                }
                else
                {
                    // Update the particle's last position.
                    particle.LastPosition = particle.Position;

                    // Apply the forces.
                    foreach (Force force in _forces)
                        force.Apply(particle, gameTime);

                    // Update the particle's age.
                    particle.Age += elapsedTime;

                    // Update the particle's position.
                    particle.Position += particle.Velocity * elapsedTime;

                    // Update the particle's other attributes.
                    float lifeRatio = _lifespan > 0 ? particle.Age / _lifespan : 1f;
                    particle.Size = MathHelper.Lerp(_startingSize, _endingSize, lifeRatio);
                    // Size and color are interpolated on Age / lifespan, which lies in [0, 1] for
                    // live particles. With a lifespan of zero the ending values are used.
                    particle.Color = Vector4.Lerp(_startingColor, _endingColor, lifeRatio);
                    particle.Orientation += _particleRotationRate * elapsedTime;

                    // Update the vertex in the particle vertices array.
                    if (index < _particleVertices.Length)
                        _particleVertices[index] = particle.Vertex;

                    listParticle = listParticle.Next;
                    index++;
                }
            }
        }

        public override void Draw(GameTime gameTime, GraphicsDevice device, Effect effect)
        {
            base.Draw(gameTime, device, effect);

            // Returns before the effect is touched, so an empty system draws nothing even if
            // content has not been loaded.
            if (_particles.Count == 0) return;

            if (_alphaMap == null)
                throw new Exception("An alpha map must be set before the particle system can be drawn.");

            // Update some effect parameters.
            if (_particleRotationRate != 0)
                _effect.CurrentTechnique = _effect.Techniques["RotatingPointSprite"];
            else _effect.CurrentTechnique = _effect.Techniques["PointSprite"];
            _effect.Parameters[@"alpha"].SetValue(1f);
            _effect.Parameters[@"world"].SetValue(Matrix.Identity);
            _effect.Parameters[@"view"].SetValue(ParentScene.Camera.ViewMatrix);
            _effect.Parameters[@"projection"].SetValue(ParentScene.Camera.ProjectionMatrix);
            _effect.Parameters[@"viewportHeight"].SetValue((float)device.Viewport.Height);
            _effect.Parameters[@"alphaMap"].SetValue(_alphaMap);

            // Enable alpha blending.
            device.RenderState.AlphaBlendEnable = true;

            // Set the blend settings based on the blending technique to use.
            switch (_blendingTechnique)
            {
                case BlendingTechniques.Normal:
                    // Normal blending is the classic over operator, with destination scaled by 1 -
                    // source alpha. Additive keeps the full destination, so overlapping particles
                    // brighten.
                    device.RenderState.DestinationBlend = Blend.InverseSourceAlpha;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    break;
                case BlendingTechniques.Additive:
                    device.RenderState.DestinationBlend = Blend.One;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    break;
            }
            device.RenderState.CullMode = CullMode.None;

            // Enable point sprites.
            device.RenderState.PointSpriteEnable = true;

            // Depth writes are turned off so that blended sprites do not hide one another, while
            // the depth test still lets scene geometry occlude them.
            device.RenderState.DepthBufferWriteEnable = false;

            // Get the number of particles to draw.
            int particlesToDraw = _particles.Count > _particleVertices.Length ? _particleVertices.Length : _particles.Count;

            // Draw the particle system.
            _effect.Begin();

            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Begin();

                device.VertexDeclaration = _vertexDeclaration;
                device.DrawUserPrimitives(PrimitiveType.PointList, _particleVertices, 0, particlesToDraw);

                pass.End();
            }

            _effect.End();

            // Disable point sprites.
            device.RenderState.PointSpriteEnable = false;

            // Render states are set back to fixed values after drawing, not to what they were
            // before, so later draws see alpha blending off, depth writes on and counter-clockwise
            // culling.
            device.RenderState.DepthBufferWriteEnable = true;

            // Disable alpha blending.
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.DestinationBlend = Blend.Zero;
            device.RenderState.SourceBlend = Blend.One;
            device.RenderState.CullMode = CullMode.CounterClockwise;
        }

        #endregion

        #endregion
    }
}
