using System.Drawing;

namespace SystemCleaner.Properties
{
    internal class Resources
    {

        public static Image banner
        {
            get
            {
                return Image.FromFile("banner.png");
            }
        }
    }
}
