namespace Fenrivo.WebForms.Common.DTO
{
    /// <summary>
    /// Browser screen and viewport metrics sent by the client. These are public fields, not
    /// properties, so a serializer must include fields for them to travel. Any value the client
    /// omits stays at 0, since these are plain ints. Viewport values can be smaller than the screen
    /// values.
    /// </summary>
    public class Screen
    {
        /// <summary>
        /// The value of window.screen.availTop
        /// </summary>
        public int AvailTop;
        /// <summary>
        /// The vale of window.screen.availLeft
        /// </summary>
        public int AvailLeft;
        /// <summary>
        /// The value of window.screen.availHeight
        /// </summary>
        public int AvailHeight;
        /// <summary>
        /// The value of window.screen.availWidth
        /// </summary>
        public int AvailWidth;
        /// <summary>
        /// The value of window.screen.colorDepth
        /// </summary>
        public int ColorDepth;
        /// <summary>
        /// The vale of window.screen.height
        /// </summary>
        public int Height;
        /// <summary>
        /// The value of window.screen.left
        /// </summary>
        public int Left;
        /// <summary>
        /// The value of window.screen.pixelDepth
        /// </summary>
        public int PixelDepth;
        /// <summary>
        /// The value of window.screen.top
        /// </summary>
        public int Top;
        /// <summary>
        /// The value of window.screen.width
        /// </summary>
        public int Width;
        /// <summary>
        /// The value of window.innerHeight
        /// </summary>
        public int ViewportHeight;
        /// <summary>
        /// The value of window.innerWidth
        /// </summary>
        public int ViewportWidth;
    }
}
