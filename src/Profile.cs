/*
 * Holds the local user profile and draws its avatar. Profile is a plain data object. ProfileStore
 * keeps the loaded profile in Current with its decoded Avatar image, stores them as profile.dat
 * and avatar.png under the roaming AppData folder, and raises Changed after each save. Looks maps
 * a colour-scheme index to three gradient stops, which DrawAvatar uses for the ring and for the
 * initial-letter background when there is no picture. Load must run before Current is used, and it
 * leaves Current null when no valid profile exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Norneto
{
    /// <summary>Das Profil von diesem PC.</summary>
    internal class Profile
    {
        public string DisplayName = "";
        public string Username = "";
        public string Bio = "";
        public int Status; // 0 online · 1 beschäftigt · 2 abwesend · 3 unsichtbar
        public string StatusText = "";
        public string MainGame = "";
        public int Look; // Farbschema
        public int Shape; // 0 abgerundetes Viereck · 1 Kreis
        public string Discord = "", Twitch = "", YouTube = "", TikTok = "";
        public bool HasAvatar;
        public DateTime Created = DateTime.Now;

        public static readonly string[] StatusNames = { "Online", "Beschäftigt", "Abwesend", "Unsichtbar" };
        public static readonly Color[] StatusColors = {
            Color.FromArgb(46, 204, 113), Color.FromArgb(239, 68, 68),
            Color.FromArgb(245, 166, 35), Color.FromArgb(128, 134, 148)
        };

        /// <summary>
        /// Out-of-range Status values are clamped into 0..3 for display. For example, 7 shows as
        /// "Unsichtbar" in grey and -1 shows as "Online".
        /// </summary>
        public Color StatusColor { get { return StatusColors[Math.Max(0, Math.Min(3, Status))]; } }
        public string StatusName { get { return StatusNames[Math.Max(0, Math.Min(3, Status))]; } }
        /// <summary>
        /// MemberwiseClone copies every field, so assigning fields on the copy leaves the original
        /// unchanged.
        /// </summary>
        public Profile Clone() { return (Profile)MemberwiseClone(); }

        /// <summary>
        /// Builds a username. It lower-cases the text invariantly and keeps a-z, 0-9, "_" and ".".
        /// It spells ä, ö, ü and ß as ae, oe, ue and ss, turns spaces and hyphens into "_", and
        /// drops every other character. For example, "Max Müller-2" becomes "max_mueller_2", and
        /// null becomes "".
        /// </summary>
        public static string MakeUser(string s)
        {
            StringBuilder b = new StringBuilder();
            string v = (s ?? "").ToLowerInvariant();
            foreach (char ch in v)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '.') b.Append(ch);
                else if (ch == '\u00e4') b.Append("ae");
                else if (ch == '\u00f6') b.Append("oe");
                else if (ch == '\u00fc') b.Append("ue");
                else if (ch == '\u00df') b.Append("ss");
                else if (ch == ' ' || ch == '-') b.Append('_');
                // The length is checked after each character. The result therefore stops at 20
                // characters, or at 21 when a two-letter replacement is appended at position 19.
                if (b.Length >= 20) break;
            }
            return b.ToString();
        }
    }

    /// <summary>Die 8 Farbschemas.</summary>
    internal static class Looks
    {
        public static readonly string[] Names = { "Neon", "Aurora", "Sunset", "Ozean", "Lila", "Kirsche", "Gold", "Carbon" };

        /// <summary>
        /// Indices 1 to 7 return fixed colours. 0 and every other value fall to the default, which
        /// is built from the Theme accent colours. Each array holds the start, middle and end stop.
        /// </summary>
        public static Color[] Stops(int look)
        {
            switch (look)
            {
                case 1: return new[] { Color.FromArgb(40, 255, 160), Color.FromArgb(70, 150, 255), Color.FromArgb(175, 90, 255) };
                case 2: return new[] { Color.FromArgb(255, 94, 98), Color.FromArgb(255, 153, 102), Color.FromArgb(255, 205, 90) };
                case 3: return new[] { Color.FromArgb(0, 210, 255), Color.FromArgb(0, 140, 255), Color.FromArgb(40, 70, 220) };
                case 4: return new[] { Color.FromArgb(190, 90, 255), Color.FromArgb(142, 45, 226), Color.FromArgb(74, 0, 224) };
                case 5: return new[] { Color.FromArgb(255, 70, 110), Color.FromArgb(235, 51, 73), Color.FromArgb(160, 20, 60) };
                case 6: return new[] { Color.FromArgb(255, 226, 120), Color.FromArgb(240, 185, 60), Color.FromArgb(180, 120, 20) };
                case 7: return new[] { Color.FromArgb(120, 126, 140), Color.FromArgb(70, 74, 84), Color.FromArgb(30, 32, 38) };
                default: return new[] { Theme.AccentHover, Theme.Accent, Theme.Mix(Theme.Accent, Color.Black, .35) };
            }
        }

        /// <summary>
        /// The middle stop stands for the scheme as a single colour.
        /// </summary>
        public static Color MainColor(int look) { return Stops(look)[1]; }

        public static LinearGradientBrush Brush(RectangleF r, int look, float angle)
        {
            // Width and height are raised to at least 1, because a LinearGradientBrush cannot be
            // built on an empty rectangle.
            if (r.Width < 1) r.Width = 1;
            if (r.Height < 1) r.Height = 1;
            Color[] c = Stops(look);
            LinearGradientBrush b = new LinearGradientBrush(r, c[0], c[2], angle);
            // The blend sets the three stops at the start, the middle and the end. This replaces
            // the plain two-colour gradient set up by the constructor.
            ColorBlend cb = new ColorBlend(3) { Colors = c, Positions = new[] { 0f, .5f, 1f } };
            b.InterpolationColors = cb;
            return b;
        }
    }

    /// <summary>Liest und verwaltet das profile.dat im AppData-Ordner.</summary>
    internal static class ProfileStore
    {
        public static Profile Current;
        public static Image Avatar;
        public static event EventHandler Changed;

        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"); } }
        static string FilePath { get { return Path.Combine(Dir, "profile.dat"); } }
        public static string AvatarPath { get { return Path.Combine(Dir, "avatar.png"); } }

        /// <summary>
        /// Reads key=value lines from profile.dat as UTF-8. Unknown keys, lines without "=" and
        /// lines starting with "=" are skipped. A later duplicate key overwrites an earlier one.
        /// </summary>
        public static void Load()
        {
            Current = null;
            try
            {
                if (!File.Exists(FilePath)) return;
                Profile p = new Profile();
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    // Splitting at the first "=" lets a value such as a bio contain "=" itself.
                    string k = line.Substring(0, i), v = line.Substring(i + 1);
                    switch (k)
                    {
                        case "DisplayName": p.DisplayName = v; break;
                        case "Username": p.Username = v; break;
                        case "Bio": p.Bio = v; break;
                        case "StatusText": p.StatusText = v; break;
                        case "MainGame": p.MainGame = v; break;
                        case "Discord": p.Discord = v; break;
                        case "Twitch": p.Twitch = v; break;
                        case "YouTube": p.YouTube = v; break;
                        case "TikTok": p.TikTok = v; break;
                        // Numeric fields are clamped: Status to 0..3, Look to 0..7 because
                        // Looks.Names has eight entries, and Shape to 0 for anything but 1. An
                        // unparsable number leaves the default in place, and for Created that
                        // default is the construction time.
                        case "Status": { int o; if (int.TryParse(v, out o)) p.Status = Math.Max(0, Math.Min(3, o)); break; }
                        case "Look": { int o; if (int.TryParse(v, out o)) p.Look = Math.Max(0, Math.Min(Looks.Names.Length - 1, o)); break; }
                        case "Shape": { int o; if (int.TryParse(v, out o)) p.Shape = o == 1 ? 1 : 0; break; }
                        case "Avatar": p.HasAvatar = v == "1"; break;
                        case "Created": { long t; if (long.TryParse(v, out t)) p.Created = new DateTime(t); break; }
                    }
                }
                // A profile with no display name, or with a username under three characters,
                // counts as absent. Current then stays null and no avatar is loaded.
                if (p.DisplayName.Length == 0 || p.Username.Length < 3) return;
                Current = p;
                LoadAvatar();
            }
            catch { Current = null; }
        }

        /// <summary>
        /// Disposes the previous image first. The file bytes are read into a MemoryStream and
        /// copied into a new Bitmap, because an image from Image.FromStream needs its stream for
        /// its whole lifetime. The copy lets the stream close and leaves avatar.png free for a
        /// later Save to overwrite.
        /// </summary>
        static void LoadAvatar()
        {
            if (Avatar != null) { Avatar.Dispose(); Avatar = null; }
            if (Current == null || !Current.HasAvatar || !File.Exists(AvatarPath)) return;
            try { using (var ms = new MemoryStream(File.ReadAllBytes(AvatarPath))) using (var src = Image.FromStream(ms)) Avatar = new Bitmap(src); }
            catch { Avatar = null; }
        }

        /// <summary>
        /// Writes the avatar first, then profile.dat, then makes p Current, reloads Avatar from
        /// disk and raises Changed. removeAvatar wins over newAvatar, and if neither is given,
        /// HasAvatar stays as it was on p. Exceptions from saving the image or writing the file
        /// reach the caller, and Current is then not replaced.
        /// </summary>
        public static void Save(Profile p, Image newAvatar, bool removeAvatar)
        {
            Directory.CreateDirectory(Dir);
            if (removeAvatar) { p.HasAvatar = false; try { if (File.Exists(AvatarPath)) File.Delete(AvatarPath); } catch { } }
            else if (newAvatar != null) { newAvatar.Save(AvatarPath, System.Drawing.Imaging.ImageFormat.Png); p.HasAvatar = true; }
            // Every text value goes through Clean because Load reads one line per key. Without it,
            // a line break in a bio would push the rest of the bio onto a line of its own.
            string[] lines = {
                "DisplayName=" + Clean(p.DisplayName), "Username=" + Clean(p.Username), "Bio=" + Clean(p.Bio),
                "StatusText=" + Clean(p.StatusText), "MainGame=" + Clean(p.MainGame),
                "Discord=" + Clean(p.Discord), "Twitch=" + Clean(p.Twitch),
                "YouTube=" + Clean(p.YouTube), "TikTok=" + Clean(p.TikTok),
                "Status=" + p.Status, "Look=" + p.Look, "Shape=" + p.Shape, "Avatar=" + (p.HasAvatar ? "1" : "0"),
                "Created=" + p.Created.Ticks
            };
            File.WriteAllLines(FilePath, lines, Encoding.UTF8);
            Current = p;
            LoadAvatar();
            RaiseChanged();
        }

        /// <summary>
        /// Handlers receive null as the sender. With no subscriber, nothing happens.
        /// </summary>
        public static void RaiseChanged() { if (Changed != null) Changed(null, EventArgs.Empty); }

        /// <summary>
        /// Works on a copy, so Current is replaced only when Save succeeds. A failed save is
        /// swallowed and the old status stays. The status is stored as given and is clamped only
        /// when read back or displayed.
        /// </summary>
        public static void SetStatus(int status)
        {
            if (Current == null) return;
            Profile p = Current.Clone();
            p.Status = status;
            try { Save(p, null, false); } catch { }
        }

        static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        // Bild zentriert auf 192x192 zuschneiden
        public static Image MakeAvatar(string file)
        {
            // Reading all the bytes first keeps the source file from staying locked while the
            // image is in use.
            using (var ms = new MemoryStream(File.ReadAllBytes(file)))
            using (Image src = Image.FromStream(ms))
            {
                int s = Math.Min(src.Width, src.Height);
                // For example, 800×600 gives s = 600 and a source square starting at (100, 0),
                // which is then scaled down to 192×192.
                Rectangle from = new Rectangle((src.Width - s) / 2, (src.Height - s) / 2, s, s);
                Bitmap dst = new Bitmap(192, 192, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(dst))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(src, new Rectangle(0, 0, 192, 192), from, GraphicsUnit.Pixel);
                }
                return dst;
            }
        }

        // ----------------- Anzeige -----------------

        public static GraphicsPath ShapePath(RectangleF r, int shape)
        {
            // Shape 1 gives a circle. Any other value gives Theme.Round with 0.28 of the width as
            // its second argument, for example 17.92 for a 64-pixel avatar.
            if (shape == 1) { GraphicsPath p = new GraphicsPath(); p.AddEllipse(r); return p; }
            return Theme.Round(r, r.Width * 0.28f);
        }

        // Avatar: Farbring + Bild oder Initiale + Statuspunkt unten rechts
        public static void DrawAvatar(Graphics g, RectangleF r, Profile p, Image img, bool ring, bool status, Color cutout)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int look = p != null ? p.Look : 0, shape = p != null ? p.Shape : 0;
            if (ring)
            {
                // For a 64-pixel square, rw = max(2, 2.24) = 2.24. The gradient shape grows by
                // 4.24 on each side and the cutout shape by 2. This leaves a 2.24-pixel ring with
                // a 2-pixel band of the cutout colour around the picture.
                float rw = Math.Max(2f, r.Width * 0.035f);
                RectangleF big = RectangleF.Inflate(r, rw + 2, rw + 2);
                using (GraphicsPath gp = ShapePath(big, shape))
                using (LinearGradientBrush b = Looks.Brush(big, look, 45)) g.FillPath(b, gp);
                // freigestanzt sieht der Ring "abgesetzt" aus
                using (GraphicsPath gp2 = ShapePath(RectangleF.Inflate(r, 2, 2), shape))
                using (SolidBrush b = new SolidBrush(cutout)) g.FillPath(b, gp2);
            }
            using (GraphicsPath gp = ShapePath(r, shape))
            {
                if (img != null)
                {
                    using (TextureBrush b = new TextureBrush(img, WrapMode.Clamp))
                    {
                        // The brush is moved to r's corner and scaled so the whole image maps onto
                        // r, whatever its pixel size. Clamp stops the texture from repeating past
                        // its edges.
                        b.TranslateTransform(r.X, r.Y);
                        b.ScaleTransform(r.Width / img.Width, r.Height / img.Height);
                        g.FillPath(b, gp);
                    }
                }
                else
                {
                    using (LinearGradientBrush b = Looks.Brush(r, look, 45)) g.FillPath(b, gp);
                    // The letter is the first character of the trimmed username, upper-cased. It
                    // is "?" when there is no profile or the name is blank.
                    string letter = p != null && p.Username.Trim().Length > 0 ? p.Username.Trim() : "?";
                    // The font is 42 % of the box height, with a minimum of 6 pixels. The text
                    // area is moved down by 3 % of the height.
                    using (Font f = new Font("Segoe UI Semibold", Math.Max(6, r.Height * 0.42f), GraphicsUnit.Pixel))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (SolidBrush tb = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
                    {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.DrawString(char.ToUpper(letter[0]).ToString(), f, tb,
                                     new RectangleF(r.X, r.Y + r.Height * .03f, r.Width, r.Height), sf);
                    }
                }
            }
            if (status && p != null)
            {
                // The dot is 26 % of the width, with a minimum of 8, and 22 % of it sticks out
                // past the bottom-right corner. A disc larger by 20 % of the dot on each side is
                // filled with the cutout colour first to set it apart. At 64 pixels the dot is
                // 16.64 wide, with its top-left corner at r.Right − 12.98.
                float dot = Math.Max(8, r.Width * 0.26f);
                RectangleF sr = new RectangleF(r.Right - dot * 0.78f, r.Bottom - dot * 0.78f, dot, dot);
                using (SolidBrush hole = new SolidBrush(cutout)) g.FillEllipse(hole, RectangleF.Inflate(sr, dot * 0.2f, dot * 0.2f));
                using (SolidBrush b = new SolidBrush(p.StatusColor)) g.FillEllipse(b, sr);
            }
        }

        public static string MemberSince(Profile p)
        {
            string[] mon = { "Jan", "Feb", "Mär", "Apr", "Mai", "Jun", "Jul", "Aug", "Sep", "Okt", "Nov", "Dez" };
            // Created.Month − 1 turns months 1..12 into indices of the German abbreviations.
            return mon[p.Created.Month - 1] + " " + p.Created.Year;
        }
    }
}
