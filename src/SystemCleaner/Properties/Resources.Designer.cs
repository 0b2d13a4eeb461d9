using System.Drawing;

namespace SystemCleaner.Properties
{
    internal class Resources
    {

        public static System.Drawing.Image banner
        {
            get
            {
                return Image.FromFile("banner.png");
            }
        }
    }
}
