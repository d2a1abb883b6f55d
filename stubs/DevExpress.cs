// Stand-in for the DevExpress WinForms controls, which no registry serves: only the members that the
// plug-in calls. SVG drawing is handed to the Svg package.
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.Utils;
using Svg;

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        True,
        False,
        Default
    }
}

namespace DevExpress.Utils.Design
{
    public enum ScrollUIMode
    {
        Default,
        Touch
    }
}

namespace DevExpress.Utils.Svg
{
    public interface ISvgPaletteProvider
    {
    }

    public class SvgBitmap
    {
        private readonly SvgDocument document;

        private SvgBitmap(SvgDocument document)
        {
            this.document = document;
        }

        // A stream, not SvgDocument.Open(path): that checks File.Exists, which Mono's IO map skips.
        public static SvgBitmap FromFile(string path)
        {
            using (Stream stream = File.OpenRead(path))
            {
                return new SvgBitmap(SvgDocument.Open<SvgDocument>(stream));
            }
        }

        // The palette and the two flags are not drawn by this stand-in.
        public Image Render(ISvgPaletteProvider palette, double scale, DefaultBoolean first, DefaultBoolean second)
        {
            SizeF size = document.GetDimensions();
            return document.Draw((int)(size.Width * scale), (int)(size.Height * scale));
        }
    }
}

namespace DevExpress.XtraEditors
{
    public static class WindowsFormsSettings
    {
        public static DevExpress.Utils.Design.ScrollUIMode ScrollUIMode { get; set; }
    }

    public class SimpleButton : Button
    {
        public SimpleButton()
        {
            ImageOptions = new SimpleButtonImageOptions(this);
        }

        public SimpleButtonImageOptions ImageOptions { get; }
    }

    public class SimpleButtonImageOptions
    {
        private readonly Button owner;

        public SimpleButtonImageOptions(Button owner)
        {
            this.owner = owner;
        }

        public Image Image
        {
            get => owner.Image;
            set => owner.Image = value;
        }
    }
}
