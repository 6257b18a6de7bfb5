/*
 * Builds a complete set of brushes and a shadow color for the main connect button from a
 * connection state and a light or dark flag. KindGroup first folds the state kinds into three
 * looks, and Create then picks one of six fixed palettes by group and theme. The L, Radial,
 * CoreGlow and TopHighlight helpers build gradient brushes and freeze them, while S builds solid
 * brushes. Each Create call returns a new instance with newly built brushes, which the caller
 * assigns to the button's parts.
 */
using System.Windows;
using System.Windows.Media;
using ElsaVo.App.ViewModels;

namespace ElsaVo.App.Controls
{
    /// <summary>
    /// 首页主连接按钮的视觉笔刷（灰色=Disconnected / 蓝色=Connecting / 绿色=Connected，分浅色/深色）。
    /// 渐变笔刷创建后预冻结。
    /// </summary>
    public sealed class ConnectButtonSkin
    {
        /// <summary>
        /// Public fields rather than properties; the null-forgiving defaults mean that an instance
        /// made with the parameterless constructor outside Create leaves every brush null.
        /// </summary>
        public Brush Glow = null!;
        public Brush Outer = null!;
        public Brush OuterStroke = null!;
        public Brush Face = null!;
        public Brush FaceStroke = null!;
        public Brush Highlight = null!;
        public Brush Ring = null!;
        public Brush RingStroke = null!;
        public Brush Core = null!;
        public Brush IconForeground = null!;
        /// <summary>底投影颜色（DropShadowEffect.Color）</summary>
        public Color UnderShadow;

        /// <summary>
        /// Private to this class, so only KindGroup can produce its values.
        /// </summary>
        private enum Group { Disconnected, Connecting, Connected }
        /// <summary>
        /// Connecting, Disconnecting and Testing all share the transitional look, and any kind not
        /// listed falls back to the disconnected look. For example, Testing maps to
        /// Group.Connecting.
        /// </summary>
        private static Group KindGroup(ConnectVisualKind kind) => kind switch
        {
            ConnectVisualKind.Disconnected => Group.Disconnected,
            ConnectVisualKind.Connecting or ConnectVisualKind.Disconnecting or ConnectVisualKind.Testing => Group.Connecting,
            ConnectVisualKind.Connected => Group.Connected,
            _ => Group.Disconnected
        };

        /// <summary>
        /// ColorConverter throws on a string it cannot parse, so a malformed literal in Create
        /// fails the whole call.
        /// </summary>
        private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
        /// <summary>
        /// Unlike the gradient helpers, this returns an unfrozen brush.
        /// </summary>
        private static SolidColorBrush S(string hex) => new(C(hex));

        /// <summary>
        /// Places its three stops at offsets 0, 0.55 and 1 along the from-to line. Every call in
        /// Create passes (0.5, 0) to (0.5, 1), so each such fill runs from top to bottom.
        /// </summary>
        private static LinearGradientBrush L(string start, string center, string end, Point from, Point to)
        {
            var b = new LinearGradientBrush { StartPoint = from, EndPoint = to };
            b.GradientStops.Add(new GradientStop(C(start), 0.0));
            b.GradientStops.Add(new GradientStop(C(center), 0.55));
            b.GradientStops.Add(new GradientStop(C(end), 1.0));
            // A frozen brush can no longer be modified, which lets WPF skip change tracking and
            // allows it to be shared across threads.
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Centered, with a radius of 0.5 in both directions, so the outer stop reaches the middle
        /// of each edge of the bounding box. The middle color sits at 0.45.
        /// </summary>
        private static RadialGradientBrush Radial(string inner, string mid, string outer)
        {
            var b = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5),
                RadiusX = 0.5, RadiusY = 0.5
            };
            b.GradientStops.Add(new GradientStop(C(inner), 0.0));
            b.GradientStops.Add(new GradientStop(C(mid), 0.45));
            b.GradientStops.Add(new GradientStop(C(outer), 1.0));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The origin is moved up to 0.32, so the brightest point sits above center. With a radius
        /// of 0.62 the ellipse spans -0.30 to 0.94 vertically and -0.12 to 1.12 horizontally, so it
        /// spills past the top and sides of the box but stops short of the bottom.
        /// </summary>
        private static RadialGradientBrush CoreGlow(string start, string end)
        {
            var b = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.32),
                GradientOrigin = new Point(0.5, 0.32),
                RadiusX = 0.62, RadiusY = 0.62
            };
            b.GradientStops.Add(new GradientStop(C(start), 0.0));
            b.GradientStops.Add(new GradientStop(C(end), 1.0));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// A top-to-bottom fade whose default end color is fully transparent white; every call in
        /// Create uses that default.
        /// </summary>
        private static Brush TopHighlight(string start, string end = "#00FFFFFF")
        {
            var b = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.0),
                EndPoint = new Point(0.0, 1.0)
            };
            b.GradientStops.Add(new GradientStop(C(start), 0.0));
            b.GradientStops.Add(new GradientStop(C(end), 1.0));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Builds the palette for a state and theme. For example, Create(Disconnecting, true) takes
        /// the (Connecting, true) arm. The light connecting palette reuses the same glow colors as
        /// the light disconnected one, and the two differ from the third glow stop onward in the
        /// other brushes.
        /// </summary>
        public static ConnectButtonSkin Create(ConnectVisualKind kind, bool dark)
        {
            // KindGroup returns only the three named groups, so one of the six arms always
            // matches. The discard arm only completes the switch, and its instance would leave
            // every brush null.
            return (KindGroup(kind), dark) switch
            {
                (Group.Disconnected, false) => new ConnectButtonSkin
                {
                    Glow = Radial("#3376B7E8", "#1176B7E8", "#0076B7E8"),
                    UnderShadow = C("#121D2939"),
                    Outer = L("#CDFFFFFF", "#B3F7FAFD", "#80DCE5F0", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    OuterStroke = S("#99FFFFFF"),
                    Face = L("#E6FFFFFF", "#D6F6F9FC", "#B8D8E4F0", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    FaceStroke = S("#33DCE5F0"),
                    Highlight = TopHighlight("#B3FFFFFF"),
                    Ring = L("#1E76B7E8", "#0DFFFFFF", "#CCFFFFFF", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    RingStroke = S("#66FFFFFF"),
                    Core = CoreGlow("#B3FFFFFF", "#00FFFFFF"),
                    IconForeground = S("#475467"),
                },
                (Group.Disconnected, true) => new ConnectButtonSkin
                {
                    Glow = Radial("#334E7AAB", "#114E7AAB", "#004E7AAB"),
                    UnderShadow = C("#4D000000"),
                    Outer = L("#8C8595AE", "#66384558", "#4D1E2735", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    OuterStroke = S("#667E93B0"),
                    Face = L("#D62C3849", "#B31D2836", "#99141C29", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    FaceStroke = S("#337E93B0"),
                    Highlight = TopHighlight("#45FFFFFF"),
                    Ring = L("#1E7E93B0", "#0DFFFFFF", "#99A6B8CE", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    RingStroke = S("#4DFFFFFF"),
                    Core = CoreGlow("#33FFFFFF", "#00FFFFFF"),
                    IconForeground = S("#AAB6C4"),
                },
                (Group.Connected, false) => new ConnectButtonSkin
                {
                    Glow = Radial("#3320B56A", "#1120B56A", "#0020B56A"),
                    UnderShadow = C("#121A7A46"),
                    Outer = L("#B3CFF3DF", "#805FC98F", "#5C1D9A52", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    OuterStroke = S("#66FFFFFF"),
                    Face = L("#BFF2FBF6", "#8F6FD2A0", "#6620B56A", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    FaceStroke = S("#3320B56A"),
                    Highlight = TopHighlight("#99FFFFFF"),
                    Ring = L("#1E20B56A", "#0D35C97E", "#88C4F2D8", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    RingStroke = S("#2260C98F"),
                    Core = CoreGlow("#55FFFFFF", "#00FFFFFF"),
                    IconForeground = S("#188A52"),
                },
                (Group.Connected, true) => new ConnectButtonSkin
                {
                    Glow = Radial("#4422C55E", "#1122C55E", "#0022C55E"),
                    UnderShadow = C("#4D0A3F20"),
                    Outer = L("#996FD69E", "#8F1F8A4C", "#66126034", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    OuterStroke = S("#667FD6A4"),
                    Face = L("#CC2FA868", "#B31B7C48", "#8F115A34", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    FaceStroke = S("#3322C55E"),
                    Highlight = TopHighlight("#80FFFFFF"),
                    Ring = L("#1E1E7A44", "#0D35C97E", "#88A6EFC6", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    RingStroke = S("#3360C98F"),
                    Core = CoreGlow("#4DFFFFFF", "#00FFFFFF"),
                    IconForeground = S("#D6F5E4"),
                },
                (Group.Connecting, false) => new ConnectButtonSkin
                {
                    Glow = Radial("#3376B7E8", "#1176B7E8", "#0076B7E8"),
                    UnderShadow = C("#121D5A9C"),
                    Outer = L("#B3D8ECFF", "#8076B7E8", "#5C2E6FB8", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    OuterStroke = S("#66FFFFFF"),
                    Face = L("#BFBADEF7", "#8F5AA6E0", "#662E6FB8", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    FaceStroke = S("#332C5FAE"),
                    Highlight = TopHighlight("#99FFFFFF"),
                    Ring = L("#1E174D97", "#0D3B93F6", "#88BFE0FF", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    RingStroke = S("#338BC7FF"),
                    Core = CoreGlow("#55FFFFFF", "#00FFFFFF"),
                    IconForeground = S("#3988CC"),
                },
                (Group.Connecting, true) => new ConnectButtonSkin
                {
                    Glow = Radial("#334DA3FF", "#114DA3FF", "#004DA3FF"),
                    UnderShadow = C("#4D0A2E5C"),
                    Outer = L("#997FA8D0", "#8F2A5E96", "#661A3D66", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    OuterStroke = S("#668FC4F0"),
                    Face = L("#CC2E649E", "#B31C4E7C", "#8F153C60", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    FaceStroke = S("#334DA3FF"),
                    Highlight = TopHighlight("#80FFFFFF"),
                    Ring = L("#1E1E4E7C", "#0D3B93F6", "#88A8D0EE", new Point(0.5, 0.0), new Point(0.5, 1.0)),
                    RingStroke = S("#338BC7FF"),
                    Core = CoreGlow("#4DFFFFFF", "#00FFFFFF"),
                    IconForeground = S("#D8EAFB"),
                },
                _ => new ConnectButtonSkin()
            };
        }
    }
}
