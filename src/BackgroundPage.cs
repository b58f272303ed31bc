using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>Der animierte Fenster-Hintergrund: Stil, Tempo, Abdunkeln und eigenes Bild.</summary>
    internal class BackgroundPage : GlowPage
    {
        private readonly IApp app;
        private readonly ModeTile[] tiles = new ModeTile[BackgroundFX.Names.Length];
        private readonly SliderRow speed, dim;
        private readonly Label picture;
        private bool loading;

        private Settings S { get { return app.Settings; } }

        public BackgroundPage(IApp app)
        {
            this.app = app;
            UiKit.Header(this, "Hintergrund", "Der Hintergrund von Norneto – alles ändert sich sofort.");

            Card style = UiKit.AddCard(this, "Stil", new Rectangle(16, 84, 572, 292), null);
            for (int i = 0; i < tiles.Length; i++)
            {
                ModeTile tile = new ModeTile(i)
                {
                    Bounds = new Rectangle(14 + (i % 4) * 138, 40 + (i / 4) * 82, 130, 74)
                };
                tile.Click += delegate { PickMode(tile.Mode); };
                tiles[i] = tile;
                style.Controls.Add(tile);
            }

            Card fine = UiKit.AddCard(this, "Feinschliff", new Rectangle(16, 388, 572, 216), null);
            speed = UiKit.Row(fine, new Rectangle(6, 40, 560, 46), "Tempo der Animation", 20, 250, 100, UiKit.Pct, delegate
            {
                if (loading) return;
                S.BgSpeed = (int)Math.Round(speed.Value);
                BackgroundFX.Speed = S.BgSpeed;
                Changed();
            });
            dim = UiKit.Row(fine, new Rectangle(6, 88, 560, 46), "Bild abdunkeln", 0, 100, 55, UiKit.Pct, delegate
            {
                if (loading) return;
                S.BgDim = (int)Math.Round(dim.Value);
                BackgroundFX.Dim = S.BgDim;
                Changed();
            });
            picture = new Label
            {
                ForeColor = Theme.Muted, BackColor = Theme.Card, AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(14, 150, 380, 36)
            };
            Button choose = Theme.MakeButton("Bild wählen …", new Rectangle(404, 150, 154, 36));
            choose.Click += delegate { ChooseImage(); };
            fine.Controls.Add(picture);
            fine.Controls.Add(choose);

            LoadFromSettings();
        }

        private void LoadFromSettings()
        {
            loading = true;
            speed.Value = S.BgSpeed;
            dim.Value = S.BgDim;
            loading = false;
            picture.Text = string.IsNullOrEmpty(S.BgImage) ? "Kein Bild gewählt" : Path.GetFileName(S.BgImage);
            foreach (ModeTile t in tiles) t.Selected = t.Mode == BackgroundFX.Mode;
        }

        private void PickMode(int mode)
        {
            // "Bild" ohne Bild: gleich die Auswahl öffnen.
            if (mode == 1 && string.IsNullOrEmpty(S.BgImage)) { ChooseImage(); return; }
            S.BgMode = mode;
            BackgroundFX.Mode = mode;
            Changed();
        }

        private void ChooseImage()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Bilder|*.png;*.jpg;*.jpeg;*.gif;*.bmp",
                Title = L.T("Hintergrund")
            })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) SetImage(dlg.FileName);
            }
        }

        /// <summary>Nimmt das Bild und schaltet auf den Stil "Bild".</summary>
        private void SetImage(string file)
        {
            S.BgImage = file;
            BackgroundFX.ImagePath = file;
            BackgroundFX.LoadImage();
            S.BgMode = 1;
            BackgroundFX.Mode = 1;
            Changed();
        }

        /// <summary>Speichert und zeichnet das ganze Fenster neu (Seitenleiste, Titelleiste, alle Seiten).</summary>
        private void Changed()
        {
            S.Save();
            LoadFromSettings();
            Form form = FindForm();
            if (form != null) form.Invalidate(true);
            else Invalidate(true);
        }

        /// <summary>Kachel mit einer kleinen Vorschau des Stils.</summary>
        private class ModeTile : Control
        {
            public readonly int Mode;
            private bool selected, hover;
            private Bitmap shot;
            private long shotKey;

            public bool Selected
            {
                get { return selected; }
                set { selected = value; Invalidate(); }
            }

            public ModeTile(int mode)
            {
                Mode = mode;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Card;
                Cursor = Cursors.Hand;
                Font = new Font("Segoe UI Semibold", 8.5f);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle thumb = new Rectangle(1, 1, Width - 3, Height - 22);
                using (GraphicsPath path = Theme.Round(thumb, 6))
                {
                    Region clip = g.Clip;
                    g.SetClip(path);
                    g.DrawImage(Shot(thumb.Size), thumb.Location);
                    g.Clip = clip;
                    using (Pen pen = new Pen(selected ? Theme.Accent : (hover ? Theme.Muted : Theme.Border), selected ? 2f : 1f))
                        g.DrawPath(pen, path);
                }
                TextRenderer.DrawText(g, L.T(BackgroundFX.Names[Mode]), Font,
                    new Rectangle(0, Height - 20, Width, 20), selected ? Theme.Accent : Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            /// <summary>
            /// Die Vorschau wird in der Größe des echten Fenster-Hintergrunds gezeichnet und
            /// verkleinert (Sterne und Matrix merken sich die Größe, eine kleinere würde sie neu
            /// würfeln) – und nur neu, wenn sich Farben, Bild oder Größe ändern.
            /// </summary>
            private Bitmap Shot(Size size)
            {
                Control page = Parent;
                while (page != null && !(page is GlowPage)) page = page.Parent;
                Size full = page == null ? new Size(800, 760) : new Size(page.Left + page.Width, page.Height);
                long key = Theme.Back.ToArgb() * 31L + Theme.Accent.ToArgb();
                key = (key * 31 + BackgroundFX.Dim) * 31 + (BackgroundFX.ImagePath ?? "").GetHashCode();
                key = (key * 31 + full.Width) * 31 + full.Height;
                if (shot != null && shot.Size == size && key == shotKey) return shot;
                if (shot != null) shot.Dispose();
                shot = new Bitmap(size.Width, size.Height);
                shotKey = key;
                using (Bitmap big = new Bitmap(full.Width, full.Height))
                {
                    using (Graphics bg = Graphics.FromImage(big)) BackgroundFX.PaintMode(bg, new Rectangle(Point.Empty, full), Mode);
                    // Ausschnitt aus der Mitte, so groß, dass er die Kachel ganz füllt.
                    float k = Math.Max(size.Width / (float)full.Width, size.Height / (float)full.Height);
                    RectangleF src = new RectangleF((full.Width - size.Width / k) / 2, (full.Height - size.Height / k) / 2, size.Width / k, size.Height / k);
                    using (Graphics sg = Graphics.FromImage(shot))
                    {
                        sg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        sg.DrawImage(big, new RectangleF(0, 0, size.Width, size.Height), src, GraphicsUnit.Pixel);
                    }
                }
                return shot;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && shot != null) shot.Dispose();
                base.Dispose(disposing);
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        }
    }
}
