/*
 * Holds the view's grid settings and the diagram's colour schemes. UserSettings is a plain
 * settings object whose copies stand alone. DocSettings serves every colour from the scheme picked
 * by one shared static index, plus a pen that is rebuilt whenever NextColorScheme moves that
 * index.
 */
using System.Drawing;
using Northwoods.Go;

namespace TallaNix
{
    /// <summary>
    /// The user's view settings: the background grid.
    /// </summary>
    public class UserSettings
    {
        public UserSettings()
        {
            GridStyle = GoViewGridStyle.Dot;
            GridOrigin = new PointF(0, 0);
            GridCellSize = new SizeF(10, 10);
        }

        public GoViewGridStyle GridStyle { get; set; }
        public PointF GridOrigin { get; set; }
        public SizeF GridCellSize { get; set; }

        /// <summary>
        /// Every property is a value type (an enum and two structs), so this shallow copy shares
        /// nothing with the original.
        /// </summary>
        public UserSettings Clone()
        {
            return (UserSettings)MemberwiseClone();
        }
    }

    /// <summary>
    /// The colours of the diagram. NextColorScheme switches between the light and the dark scheme.
    /// </summary>
    public static class DocSettings
    {
        private class Scheme
        {
            public Color BackColor;
            public Color ForeColor;
            public Color ForeMarkColor;
            public Color GridColor;
        }

        /// <summary>
        /// Index 0 is the light scheme and index 1 the dark one. Static initializers run in text
        /// order, so this array must stay above _forePen, which reads Schemes[0].
        /// </summary>
        private static readonly Scheme[] Schemes =
        {
            new Scheme { BackColor = Color.White, ForeColor = Color.Black, ForeMarkColor = Color.Red, GridColor = Color.LightGray },
            new Scheme { BackColor = Color.Black, ForeColor = Color.White, ForeMarkColor = Color.OrangeRed, GridColor = Color.DimGray },
        };

        private static int _scheme;
        private static Pen _forePen = new Pen(Schemes[0].ForeColor);

        public static Color BackColor
        {
            get { return Schemes[_scheme].BackColor; }
        }

        public static Color ForeColor
        {
            get { return Schemes[_scheme].ForeColor; }
        }

        public static Color ForeMarkColor
        {
            get { return Schemes[_scheme].ForeMarkColor; }
        }

        public static Color GridColor
        {
            get { return Schemes[_scheme].GridColor; }
        }

        public static Pen ForePen
        {
            get { return _forePen; }
        }

        /// <summary>
        /// With two schemes the index runs 0, 1, 0. The pen is built anew because a Pen keeps the
        /// colour it was made with.
        /// </summary>
        public static void NextColorScheme()
        {
            _scheme = (_scheme + 1) % Schemes.Length;
            _forePen = new Pen(ForeColor);
        }
    }
}
