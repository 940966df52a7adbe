using System;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using PrineTia.Framework.Design;

namespace PrineTia.Framework.Graphics.RenderPasses
{
    /// <summary>
    /// This render pass creates a ripple effect.
    /// </summary>
    [DisplayName("Ripple Render Pass")]
    [XmlSerializable]
    public class RippleRenderPass : RenderPass
    {
        // Parameters
        private float _amplitude = 0.1f;
        private float _wavelength = 5.0f;
        private float _frequency = 2.0f;
        private Vector2 _origin = Vector2.Zero;

        // Resolution
        private Point _subdivisions = new Point(20, 20);

        /// <summary>
        /// Gets or sets the amplitude.
        /// </summary>
        [DisplayName("Amplitude")]
        [Description("Amplitude of the ripple.")]
        [Category("Ripple")]
        public float Amplitude
        {
            get
            {
                return _amplitude;
            }
            set
            {
                // Negative values are clamped to zero; there is no upper bound. The value is kept
                // even before the effect exists and is pushed to the shader again in LoadContent.
                _amplitude = MathHelper.Clamp(value, 0.0f, float.PositiveInfinity);

                if (Effect != null)
                {
                    Effect.Parameters["amplitude"].SetValue(_amplitude);
                }
            }
        }

        /// <summary>
        /// Gets or sets the wavelength.
        /// </summary>
        [DisplayName("Wavelength")]
        [Description("Wavelength of the ripple.")]
        [Category("Ripple")]
        public float Wavelength
        {
            get
            {
                return _wavelength;
            }
            set
            {
                // Clamped to zero or more. A zero wavelength is accepted here, so the shader must
                // cope with it.
                _wavelength = MathHelper.Clamp(value, 0.0f, float.PositiveInfinity);

                if (Effect != null)
                {
                    Effect.Parameters["wavelength"].SetValue(_wavelength);
                }
            }
        }

        /// <summary>
        /// Gets or sets the frequency.
        /// </summary>
        [DisplayName("Frequency")]
        [Description("Frequency of the ripple.")]
        [Category("Ripple")]
        public float Frequency
        {
            get
            {
                return _frequency;
            }
            set
            {
                // Clamped to zero or more; zero leaves the ripple still, since time only enters
                // the shader through this parameter.
                _frequency = MathHelper.Clamp(value, 0.0f, float.PositiveInfinity);

                if (Effect != null)
                {
                    Effect.Parameters["frequency"].SetValue(_frequency);
                }
            }
        }

        /// <summary>
        /// Gets or sets the origin.
        /// </summary>
        [DisplayName("Origin")]
        [Description("Origin of the ripple.")]
        [Category("Ripple")]
        public Vector2 Origin
        {
            get
            {
                return _origin;
            }
            set
            {
                _origin = value;

                // The effect is null until LoadContent runs, so setters before loading only store
                // the value.
                if (Effect != null)
                {
                    Effect.Parameters["origin"].SetValue(_origin);
                }
            }
        }

        /// <summary>
        /// Gets or sets the subdivisions.
        /// </summary>
        [DisplayName("Subdivisions")]
        [Description("Number of times to subdivide the previous render target.")]
        [Category("Ripple")]
        [ReloadOnSet]
        public Point Subdivisions
        {
            get
            {
                return _subdivisions;
            }
            set
            {
                // Each axis is held at two or more. This only stores the value: the quad is
                // rebuilt from it in OnResize, and ReloadOnSet marks the property as needing a
                // reload to take effect.
                _subdivisions = new Point((int)MathHelper.Clamp(value.X, 2, int.MaxValue), (int)MathHelper.Clamp(value.Y, 2, int.MaxValue));
            }
        }       

        /// <summary>
        /// Load the effect(s) and any needed content from the content pipeline.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        /// <param name="content">Content manager to use to load content.</param>
        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);

            // Load the effect
            try
            {
                // A load failure is rethrown with a clearer message and the original kept as the
                // inner exception.
                Effect = content.Load<Effect>(@"Shaders\Ripple");
            }
            catch (Exception e)
            {
                throw new Exception("The ripple effect file could not be loaded.", e);
            }

            // Set parameters
            Effect.Parameters["amplitude"].SetValue(_amplitude);
            // All stored values are pushed here, because setters called before loading could not
            // reach the effect.
            Effect.Parameters["wavelength"].SetValue(_wavelength);
            Effect.Parameters["frequency"].SetValue(_frequency);
            Effect.Parameters["origin"].SetValue(_origin);
        }

        /// <summary>
        /// Unload any content when the render pass is no longer needed.
        /// </summary>
        public override void UnloadContent()
        {
            base.UnloadContent();
        }

        /// <summary>
        /// Called when a device resize occurs.
        /// </summary>
        /// <param name="device">Device that was resized.</param>
        public override void OnResize(GraphicsDevice device)
        {
            base.OnResize(device);

            // A new target is made on every resize at the size GetWidth and GetHeight give, with
            // the device's multisample settings so it matches the back buffer.
            RenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1,
                SurfaceFormat.Color, device.PresentationParameters.MultiSampleType,
                device.PresentationParameters.MultiSampleQuality);

            // The quad is subdivided so the shader has interior vertices to displace; a single
            // quad would have corners only.
            LoadFullscreenQuad(device, _subdivisions);
        }

        /// <summary>
        /// Begin the render pass.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        /// <param name="scene">Scene that is effected.</param>
        public override void Begin(GraphicsDevice device, Scene scene)
        {
            base.Begin(device, scene);

            // Effect.Begin pairs with Effect.End in End; DrawObjects runs its pass between them.
            Effect.Begin();
        }

        /// <summary>
        /// Draw the objects.
        /// </summary>
        /// <param name="gameTime">Frame game time.</param>
        /// <param name="device">Device to draw to.</param>
        /// <param name="visibleObjectList">List of visible objects.</param>
        /// <param name="nonCullableObjectList">Non-cullable object list.</param>
        /// <param name="depthSortedObjectList">List of depth-sorted objects.</param>
        public override void DrawObjects(GameTime gameTime, GraphicsDevice device,
            System.Collections.Generic.List<ObjectX> visibleObjectList,
            System.Collections.Generic.Dictionary<string, ObjectX> nonCullableObjectList,
            System.Collections.Generic.List<DepthSortEntry> depthSortedObjectList)
        {
            device.SetRenderTarget(0, RenderTarget);

            // This samples the output of the previous pass, so this pass must not run first in the
            // chain.
            Effect.Parameters["textureMap"].SetValue(PreviousRenderTarget.GetTexture());
            // Total seconds drive the wave phase, so the ripple keeps moving even while frames are
            // being dropped.
            Effect.Parameters["time"].SetValue((float)gameTime.TotalGameTime.TotalSeconds);
            Effect.CurrentTechnique.Passes[0].Begin();

            DrawFullScreenQuad(device);

            Effect.CurrentTechnique.Passes[0].End();
        }

        /// <summary>
        /// End the render pass.
        /// </summary>
        /// <param name="device">Device to draw to.</param>
        public override void End(GraphicsDevice device)
        {
            base.End(device);

            Effect.End();
        }
    }
}
