/*
 * A render pass that draws into its own render target, rebuilt on every resize, and clears it to a
 * background colour at the start of each pass. The colour is stored as a Vector4 and exposed as a
 * Color with designer editor and converter attributes.
 */
using System.ComponentModel;
using System.Drawing.Design;

using PrineTia.Framework.Design;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PrineTia.Framework.Graphics.RenderPasses
{
    [XmlSerializable]
    [DisplayName("Scene Render Pass")]
    public class SceneRenderPass : RenderPass
    {
        private Vector4 _backgroundColor = Color.CornflowerBlue.ToVector4();

        [DisplayName("Background Color"), Description("Background color of the scene."), Category("Scene"), Editor(typeof(XNAColorEditor), typeof(UITypeEditor)), TypeConverter(typeof(XNAColorConverter))]
        public Color BackgroundColor
        {
            set { _backgroundColor = value.ToVector4(); }
            get { return new Color(_backgroundColor); }
        }

        public override void LoadContent(GraphicsDevice device, ContentManager content)
        {
            base.LoadContent(device, content);
        }

        public override void OnResize(GraphicsDevice device)
        {
            base.OnResize(device);
            // Rebuilt at the pass's width and height with one mip level and the back buffer's
            // multisample type and quality.
            RenderTarget = new RenderTarget2D(device, GetWidth(device), GetHeight(device), 1, SurfaceFormat.Color, 
                device.PresentationParameters.MultiSampleType, device.PresentationParameters.MultiSampleQuality);
        }

        public override void Begin(GraphicsDevice device, Scene scene)
        {
            // After base.Begin, binds the target to slot 0 and clears only colour and depth, depth
            // to 1.0; the stencil argument has no effect since ClearOptions leaves out Stencil.
            base.Begin(device, scene);
            device.SetRenderTarget(0, RenderTarget);
            device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, _backgroundColor, 1.0f, 0);
        }
    }
}
