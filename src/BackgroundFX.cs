/*
 * Renders window backgrounds with GDI+ in one of eleven modes, chosen by Mode and labelled by
 * Names: mode 0 is a plain Theme.Back fill, mode 1 is the picture at ImagePath, and the rest are
 * procedural scenes. Tick advances the shared time fxT and then only the particle state that
 * belongs to the current Mode. Paint, or PaintMode for an explicit mode, draws that state into a
 * rectangle. Stars, net nodes, bokeh blobs and galaxy stars are created lazily on first use and
 * kept, while the matrix columns are rebuilt whenever the column count changes. All state is
 * static and has no locking.
 */
using System;
namespace Norneto {
internal static class BackgroundFX {
    /// <summary>
    /// Index into Names: 1 image, 2 stars, 3 aura, 4 aurora, 5 matrix, 6 net, 7 synthwave, 8 waves,
    /// 9 bokeh, 10 galaxy; PaintMode gives 0 and any unhandled value the plain Theme.Back fill.
    /// </summary>
    public static int Mode = 0;
    public static readonly string[] Names = new [] { "Standard","Bild","Sterne","Aura","Polarlicht","Matrix",
      "Netz","Synthwave","Wellen","Bokeh","Galaxie" };
    /// <summary>
    /// Tick raises anything below 10 to 10 (factor 0.1), so animations slow down but never stop
    /// completely.
    /// </summary>
    public static int Speed = 100;     // Animations-Tempo in %
    /// <summary>
    /// PaintMode maps this to an overlay alpha out of 235: 55 gives 129, 100 gives 235, so even
    /// full dim leaves the picture faintly visible.
    /// </summary>
    public static int Dim = 55;        // Dunkler Überzug über das Bild in %
    public static string ImagePath = "";

    /// <summary>
    /// Held open until the next LoadImage disposes it; Image.FromFile keeps the file locked while
    /// the image is alive.
    /// </summary>
    private static System.Drawing.Image image;
    private static bool imageAnimated;
    /// <summary>
    /// frameCount and frameIdx track the GIF-style time frames; frameTick counts Ticks since the
    /// last frame change.
    /// </summary>
    private static int frameCount = 1, frameIdx, frameTick;
    private static readonly System.Random Rnd = new System.Random();

    // ---------- Bild ----------
    public static void LoadImage() {
      // Any exception leaves image null, so mode 1 then falls through to the plain background
      // fill.
      try {
        // The old image is disposed before loading so its GDI+ resources are released, and the
        // frame state is reset so a still image loaded after an animated one does not keep
        // stepping.
        if (image != null) { image.Dispose(); image = null; }
        imageAnimated = false; frameCount = 1; frameIdx = 0;
        if (!String.IsNullOrEmpty(ImagePath) && System.IO.File.Exists(ImagePath)) {
          image = System.Drawing.Image.FromFile(ImagePath);
          // Formats without a time dimension may throw here, and that is treated as a single
          // frame.
          try { frameCount = image.GetFrameCount(System.Drawing.Imaging.FrameDimension.Time); }
          catch { frameCount = 1; }
          imageAnimated = frameCount > 1;
        }
      } catch { image = null; imageAnimated = false; }
    }
    /// <summary>
    /// False for modes 0 and 3 and for a single-frame image, whose output Tick never changes; every
    /// other mode redraws differently after each Tick.
    /// </summary>
    public static bool Animated { get {
      return Mode == 2 || Mode == 4 || Mode == 5 || Mode >= 6 || (Mode == 1 && imageAnimated);
    } }

    /// <summary>
    /// Lays a fixed alpha-95 wash of Theme.Back over r, independent of Dim.
    /// </summary>
    public static void Tint(System.Drawing.Graphics g, System.Drawing.Rectangle r) {
      using (var br = new System.Drawing.SolidBrush(
          System.Drawing.Color.FromArgb(95, Theme.Back)))
        g.FillRectangle(br, r);
    }

    // ---------- Sterne ----------
    class Star { public float X, Y, Z, Sp, Tw; }
    /// <summary>
    /// Built once from the size passed at first use; later resizes keep the same stars, and X
    /// values beyond a new width stay until a star wraps.
    /// </summary>
    static Star[] stars;
    public static int FrameNo;

    static void EnsureStars(int w, int h) {
      if (stars != null) return;
      // Zero or negative sizes, for example before a control is laid out, fall back to 600 × 600.
      if (w <= 0) w = 600; if (h <= 0) h = 600;
      stars = new Star[180];
      for (int i = 0; i < stars.Length; i++)
        stars[i] = new Star { X = (float)(Rnd.NextDouble() * w),
          Y = (float)(Rnd.NextDouble() * h), Z = (float)Rnd.NextDouble(),
          Sp = 0.15f + (float)Rnd.NextDouble(), Tw = (float)(Rnd.NextDouble() * 6) };
    }

    /// <summary>
    /// Shared clock: it grows by 0.033 per Tick at 100 % speed, about one unit per 30 Ticks, and
    /// drives synthwave, waves and galaxy.
    /// </summary>
    static float fxT;

    // ---------- Animation fortschreiben ----------
    public static void Tick(int w, int h) {
      FrameNo++;
      // Example: Speed 0 gives 0.1, Speed 250 gives 2.5, and at 100 fxT gains 0.033 per Tick.
      float sp = Math.Max(0.1f, Speed / 100f);
      fxT += 0.033f * sp;
      // Net and bokeh are stepped here, before the early return below, because those modes also
      // keep per-particle positions.
      if (Mode == 6) TickNet(sp);
      else if (Mode == 9) TickBokeh(sp);
      // Modes 7, 8 and 10 have no particle state and animate only through fxT, so nothing more is
      // needed for them.
      if (Mode >= 6) return;
      if (Mode == 2) {
        EnsureStars(w, h);
        float hh = h <= 0 ? 600 : h;
        foreach (Star s in stars) {
          // Nearer stars (larger Z) fall faster: with Sp 0.5, Z 1 and sp 1 a star drops 0.5 × 2.6
          // = 1.3 px per Tick.
          s.Y += s.Sp * (0.4f + s.Z * 2.2f) * sp;
          s.Tw += 0.06f;
          // A star that passes the bottom restarts at the top edge with a new random column.
          if (s.Y > hh) { s.Y = 0; s.X = (float)Rnd.NextDouble() * (w <= 0 ? 600 : w); }
        }
        return;
      }
      if (Mode == 4) { auroraPhase += 0.035f * sp; return; }
      if (Mode == 5) {
        // The accumulator turns fractional speed into whole matrix steps: sp 2.5 runs two steps
        // and carries 0.5, while sp 0.5 steps on every second Tick.
        matrixAcc += sp;
        while (matrixAcc >= 1f) { matrixAcc--; TickMatrix(w, h); }
        return;
      }
      if (Mode == 1 && imageAnimated && image != null) {
        // Image frames advance every third Tick regardless of Speed; the modulo wraps back to
        // frame 0 after the last one.
        if (++frameTick >= 3) {
          frameTick = 0;
          frameIdx = (frameIdx + 1) % frameCount;
          // A failed frame switch is ignored and the previously selected frame stays visible.
          try { image.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Time, frameIdx); } catch { }
        }
      }
    }

    // ---------- Zeichnen ----------
    public static void Paint(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      PaintMode(g, b, Mode);
    }

    /// <summary>
    /// Paints any mode on request, but Tick only steps the particles of Mode, so another mode shown
    /// here keeps its particle positions and moves only through fxT.
    /// </summary>
    public static void PaintMode(System.Drawing.Graphics g, System.Drawing.Rectangle b, int mode) {
      // An empty rectangle draws nothing and avoids building gradient brushes on a zero-sized
      // area.
      if (b.Width <= 0 || b.Height <= 0) return;
      if (mode == 6) { PaintNet(g, b); return; }
      if (mode == 7) { PaintSynth(g, b); return; }
      if (mode == 8) { PaintWaves(g, b); return; }
      if (mode == 9) { PaintBokeh(g, b); return; }
      if (mode == 10) { PaintGalaxy(g, b); return; }
      // Without a loaded image, mode 1 skips the checks below and ends at the plain fill.
      if (mode == 1 && image != null) {
        PaintImage(g, b);
        // Example: Dim 55 gives 55/100 × 235 = 129.25, truncated to 129; Dim 0 skips the overlay.
        int a = (int)(Dim / 100.0 * 235);
        if (a > 0)
          using (var dim = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(a, Theme.Back)))
            g.FillRectangle(dim, b);
        return;
      }
      if (mode == 2) { PaintStars(g, b); return; }
      if (mode == 3) { PaintAura(g, b); return; }
      if (mode == 4) { PaintAurora(g, b); return; }
      if (mode == 5) { PaintMatrix(g, b); return; }
      using (var bg = new System.Drawing.SolidBrush(Theme.Back))
        g.FillRectangle(bg, b);
    }

    // ---------- Netz: driftende, sich verbindende Knoten ----------
    public static void Advance(float speed) {
      fxT += 0.033f * speed; FrameNo++;
    }
    class Node { public float X, Y, Vx, Vy; }
    static Node[] nodes;

    /// <summary>
    /// Node positions are fractions 0–1 of the rectangle, and each velocity component lies within
    /// ±0.0008 per Tick at speed 1, so the net rescales with any paint size.
    /// </summary>
    static void EnsureNet() {
      if (nodes != null) return;
      nodes = new Node[60];
      for (int i = 0; i < nodes.Length; i++)
        nodes[i] = new Node { X = (float)Rnd.NextDouble(), Y = (float)Rnd.NextDouble(),
          Vx = ((float)Rnd.NextDouble() - 0.5f) * 0.0016f,
          Vy = ((float)Rnd.NextDouble() - 0.5f) * 0.0016f };
    }

    static void TickNet(float sp) {
      EnsureNet();
      foreach (Node nd in nodes) {
        nd.X += nd.Vx * sp; nd.Y += nd.Vy * sp;
        // A node that leaves the unit square reverses that velocity component and is clamped back
        // to the edge.
        if (nd.X < 0 || nd.X > 1) { nd.Vx = -nd.Vx; nd.X = Math.Max(0, Math.Min(1, nd.X)); }
        if (nd.Y < 0 || nd.Y > 1) { nd.Vy = -nd.Vy; nd.Y = Math.Max(0, Math.Min(1, nd.Y)); }
      }
    }

    static void PaintNet(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(b,
          System.Drawing.Color.FromArgb(10, 12, 26), System.Drawing.Color.FromArgb(4, 5, 12), 90f))
        g.FillRectangle(bg, b);
      EnsureNet();
      var old = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      // Links reach one fifth of the shorter side: for an 800 × 600 area that is 120 px.
      float linkDist = Math.Min(b.Width, b.Height) * 0.2f;
      var pts = new System.Drawing.PointF[nodes.Length];
      for (int i = 0; i < nodes.Length; i++)
        pts[i] = new System.Drawing.PointF(b.X + nodes[i].X * b.Width, b.Y + nodes[i].Y * b.Height);
      // All 60 × 59 / 2 = 1770 pairs are checked on each paint, and a new pen is created for every
      // drawn link.
      for (int i = 0; i < pts.Length; i++)
        for (int j = i + 1; j < pts.Length; j++) {
          float dx = pts[i].X - pts[j].X, dy = pts[i].Y - pts[j].Y;
          float d = (float)Math.Sqrt(dx * dx + dy * dy);
          if (d > linkDist) continue;
          // Link opacity falls linearly with distance: at half of linkDist the alpha is 60, and at
          // exactly linkDist it is 0.
          using (var pen = new System.Drawing.Pen(Acc((int)(120 * (1 - d / linkDist))), 1))
            g.DrawLine(pen, pts[i], pts[j]);
        }
      using (var dot = new System.Drawing.SolidBrush(
          System.Drawing.Color.FromArgb(220, Theme.Mix(Theme.Accent, System.Drawing.Color.White, 0.5))))
        foreach (var p in pts) g.FillEllipse(dot, p.X - 2, p.Y - 2, 4, 4);
      g.SmoothingMode = old;
    }

    // ---------- Synthwave: Sonne vor raster-Gitter ----------
    static void PaintSynth(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      // The horizon sits at 52 % of the height: the sky gradient is above it and the flat ground
      // below.
      float horizon = b.Y + b.Height * 0.52f;
      // The sky is one pixel taller than the horizon offset so no seam shows against the ground.
      using (var sky = new System.Drawing.Drawing2D.LinearGradientBrush(
          new System.Drawing.RectangleF(b.X, b.Y, b.Width, horizon - b.Y + 1),
          System.Drawing.Color.FromArgb(14, 6, 32), System.Drawing.Color.FromArgb(58, 14, 70), 90f))
        g.FillRectangle(sky, b.X, b.Y, b.Width, horizon - b.Y + 1);
      using (var ground = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(10, 4, 22)))
        g.FillRectangle(ground, b.X, horizon, b.Width, b.Bottom - horizon);
      var old = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      float r = Math.Min(b.Width, b.Height) * 0.2f;
      // The sun centre is raised 0.35 radii above the horizon, so its lower part would cross the
      // horizon and is cut off by the clip below.
      float cx = b.X + b.Width / 2f, cy = horizon - r * 0.35f;
      var sunRect = new System.Drawing.RectangleF(cx - r, cy - r, r * 2, r * 2);
      using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
        path.AddEllipse(sunRect);
        // Clipping to the sky rectangle cuts the sun and its slats off exactly at the horizon.
        var oldClip = g.Clip; g.SetClip(new System.Drawing.RectangleF(b.X, b.Y, b.Width, horizon - b.Y));
        using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(sunRect,
            System.Drawing.Color.FromArgb(255, 220, 90), System.Drawing.Color.FromArgb(255, 60, 160), 90f))
          g.FillPath(br, path);
        using (var slat = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, 10, 56)))
          for (int i = 0; i < 6; i++) {
            // Six dark stripes start 0.15 radii below the sun centre at 0.15-radius steps and
            // thicken from 2 px to 10 px; stripes below the horizon are clipped away.
            float ly = cy + r * (0.15f + i * 0.15f), lh = 2f + i * 1.6f;
            g.FillRectangle(slat, sunRect.X, ly, sunRect.Width, lh);
          }
        g.Clip = oldClip; oldClip.Dispose();
      }
      var gridCol = Theme.Mix(System.Drawing.Color.FromArgb(255, 60, 200), Theme.Accent, 0.35);
      using (var gridPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(150, gridCol), 1.2f)) {
        float spanY = b.Bottom - horizon;
        // horizontal lines with perspective spacing
        float off = (fxT * 0.6f) % 1f;
        for (int i = 0; i < 14; i++) {
          // Squaring f bunches lines near the horizon: with off 0, i = 7 gives f = 0.5 and a y
          // value only 25 % of the way down the ground.
          float f = (i + off) / 14f, y = horizon + spanY * f * f;
          g.DrawLine(gridPen, b.X, y, b.Right, y);
        }
        // Twenty-five rays start 6 px apart at the horizon and fan out to width/9 spacing at the
        // bottom; the outer ones end beyond both edges.
        for (int i = -12; i <= 12; i++) {
          float x2 = cx + i * b.Width / 9f;
          g.DrawLine(gridPen, cx + i * 6, horizon, x2, b.Bottom);
        }
      }
      // The brighter horizon line is drawn last so it covers the ends of the grid lines.
      using (var hpen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, gridCol), 2))
        g.DrawLine(hpen, b.X, horizon, b.Right, horizon);
      g.SmoothingMode = old;
    }

    private static System.Drawing.Color Acc(int a) {
      return System.Drawing.Color.FromArgb(a, Theme.Accent);
    }

    // ---------- Wellen: drei Sinus-Kaskaden in Farben ----------
    static void PaintWaves(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(b,
          System.Drawing.Color.FromArgb(8, 12, 28), System.Drawing.Color.FromArgb(4, 6, 16), 90f))
        g.FillRectangle(bg, b);
      var old = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      // Four colours are listed and the loop below draws four waves, each one lower and drawn over
      // the ones before it.
      var cols = new[] { Theme.Accent, System.Drawing.Color.FromArgb(0, 200, 255),
        System.Drawing.Color.FromArgb(160, 90, 255), System.Drawing.Color.FromArgb(255, 90, 180) };
      for (int wv = 0; wv < 4; wv++) {
        // Baselines sit at 55, 64, 73 and 82 % of the height.
        float baseY = b.Y + b.Height * (0.55f + wv * 0.09f);
        var pts = new System.Collections.Generic.List<System.Drawing.PointF>();
        // Sampling every 16 px from 10 px left of the edge to 20 px past the right edge keeps the
        // curve unbroken at both borders.
        for (int x = b.X - 10; x <= b.Right + 20; x += 16) {
          // Each wave has its own spatial frequency, time speed and phase offset, so the four
          // never move in step.
          float w2 = x * (0.006f + wv * 0.0015f) + fxT * (0.8f + wv * 0.25f) + wv * 1.7f;
          pts.Add(new System.Drawing.PointF(x,
            baseY + (float)Math.Sin(w2) * (26 + wv * 6) + (float)Math.Sin(w2 * 0.43f + wv) * 14));
        }
        // These two points close the polygon 5 px below the bottom, so each wave is filled down
        // past the lower edge.
        pts.Add(new System.Drawing.PointF(b.Right + 20, b.Bottom + 5));
        pts.Add(new System.Drawing.PointF(b.X - 10, b.Bottom + 5));
        using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
          path.AddLines(pts.ToArray()); path.CloseFigure();
          // The fill fades from alpha 70 at 60 px above the baseline to alpha 5 at the bottom.
          using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
              new System.Drawing.RectangleF(b.X, baseY - 60, b.Width, b.Bottom - baseY + 70),
              System.Drawing.Color.FromArgb(70, cols[wv]), System.Drawing.Color.FromArgb(5, cols[wv]), 90f))
            g.FillPath(br, path);
        }
      }
      g.SmoothingMode = old;
    }

    // ---------- Bokeh: weiche Lichtkreise schweben ----------
    class Blob { public float X, Y, R, V, Ph; public System.Drawing.Color C; }
    static Blob[] blobs;

    static void EnsureBokeh() {
      if (blobs != null) return;
      var cols = new[] { System.Drawing.Color.FromArgb(120, 110, 255), System.Drawing.Color.FromArgb(0, 200, 255),
        System.Drawing.Color.FromArgb(255, 90, 180), System.Drawing.Color.FromArgb(255, 190, 90) };
      blobs = new Blob[28];
      for (int i = 0; i < blobs.Length; i++)
        blobs[i] = new Blob { X = (float)Rnd.NextDouble(), Y = (float)Rnd.NextDouble(),
          R = 0.02f + (float)Rnd.NextDouble() * 0.07f, V = 0.0004f + (float)Rnd.NextDouble() * 0.001f,
          Ph = (float)Rnd.NextDouble() * 6, C = cols[i % cols.Length] };
    }
    static void TickBokeh(float sp) {
      EnsureBokeh();
      foreach (Blob bl in blobs) {
        bl.Y -= bl.V * sp; bl.Ph += 0.02f * sp;
        // Blobs wrap from 15 % above the top to 15 % below the bottom, so they leave and re-enter
        // fully off screen.
        if (bl.Y < -0.15f) { bl.Y = 1.15f; bl.X = (float)Rnd.NextDouble(); }
      }
    }
    static void PaintBokeh(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(b,
          System.Drawing.Color.FromArgb(12, 10, 26), System.Drawing.Color.FromArgb(4, 4, 12), 90f))
        g.FillRectangle(bg, b);
      EnsureBokeh();
      // Radii scale with the larger side so blobs keep their size relative to wide or tall areas.
      float maxDim = Math.Max(b.Width, b.Height);
      foreach (Blob bl in blobs) {
        float r = bl.R * maxDim;
        // The phase adds a sideways sway of at most 1 % of the width.
        float px = b.X + (bl.X + (float)Math.Sin(bl.Ph) * 0.01f) * b.Width;
        float py = b.Y + bl.Y * b.Height;
        using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
          path.AddEllipse(px - r, py - r, r * 2, r * 2);
          // Each blob fades from alpha 70 at its centre to fully transparent at its rim.
          using (var br = new System.Drawing.Drawing2D.PathGradientBrush(path)) {
            br.CenterColor = System.Drawing.Color.FromArgb(70, bl.C);
            br.SurroundColors = new[] { System.Drawing.Color.FromArgb(0, bl.C) };
            g.FillPath(br, path);
          }
        }
      }
    }

    // ---------- Galaxie: Sternenspirale in Schräglage mit Kern ----------
    class GStar { public float R, A, S; }  // Radius (0-1), Grundwinkel, Größe
    static GStar[] galaxy;

    static void PaintGalaxy(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(5, 5, 14)))
        g.FillRectangle(bg, b);
      // Built on the first paint and kept, so the spiral shape stays the same between frames and
      // resizes.
      if (galaxy == null) {
        galaxy = new GStar[520];
        for (int i = 0; i < galaxy.Length; i++) {
          // The power of 0.7 maps a uniform draw to a radius, for example 0.5 to about 0.62; the
          // cumulative share inside radius r is r^(1/0.7), which grows more slowly than the area
          // share r².
          float r = (float)Math.Pow(Rnd.NextDouble(), 0.7);   // dichter zur Mitte
          int arm = i % 3;                                    // drei Arme
          // The arm index times 2.094 (about a third of a full turn) spaces the three arms evenly;
          // r × 5.5 winds each arm outward, and ±0.275 rad of jitter widens it.
          galaxy[i] = new GStar { R = r, A = arm * (2.094f) + r * 5.5f
            + ((float)Rnd.NextDouble() - 0.5f) * 0.55f, S = 0.6f + (float)Rnd.NextDouble() * 1.6f };
        }
      }
      float cx = b.X + b.Width * 0.5f, cy = b.Y + b.Height * 0.45f;
      // The spiral radius is 55 % of the shorter side, centred slightly above the middle.
      float rad = Math.Min(b.Width, b.Height) * 0.55f;
      using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
        // The core glow is an ellipse one radius wide and 0.64 radius tall, fading from alpha 90
        // of the accent colour to nothing.
        path.AddEllipse(cx - rad * 0.5f, cy - rad * 0.32f, rad, rad * 0.64f);
        using (var br = new System.Drawing.Drawing2D.PathGradientBrush(path)) {
          br.CenterColor = Acc(90); br.SurroundColors = new[] { Acc(0) };
          g.FillPath(br, path);
        }
      }
      var old = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      float spin = fxT * 0.08f;
      var starCol = Theme.Mix(Theme.Accent, System.Drawing.Color.White, 0.6);
      foreach (GStar s in galaxy) {
        // The angular rate depends on the radius: a star at R 0 turns at 1.4 × spin and one at R 1
        // at 0.4 × spin, so the arms slowly tighten over time.
        float ang = s.A + spin * (1.4f - s.R);               // innen schneller
        float x = cx + (float)Math.Cos(ang) * s.R * rad;
        float y = cy + (float)Math.Sin(ang) * s.R * rad * 0.62f; // flachgedrückt = Schräglage
        // Brightness drops outward from alpha 230 at the centre to 92 at the rim, and the colour
        // moves from starCol toward the accent as R grows.
        int alpha = (int)(230 * (1 - s.R * 0.6f));
        using (var br = new System.Drawing.SolidBrush(
            System.Drawing.Color.FromArgb(alpha, Theme.Mix(starCol, Theme.Accent, s.R))))
          g.FillEllipse(br, x, y, s.S, s.S);
      }
      g.SmoothingMode = old;
    }

    // ---------- Aurora: Polarlicht-Bänder ----------
    static readonly System.Drawing.Color[] AuroraColors = new[] {
      System.Drawing.Color.FromArgb(40, 255, 160), System.Drawing.Color.FromArgb(70, 150, 255),
      System.Drawing.Color.FromArgb(175, 90, 255) };
    static float auroraPhase;

    static void PaintAurora(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(b,
          System.Drawing.Color.FromArgb(5, 9, 20), System.Drawing.Color.FromArgb(2, 3, 9), 90f))
        g.FillRectangle(bg, b);
      // Three bands at 20, 31 and 42 % of the height, each built from 6 px wide vertical gradient
      // strips.
      for (int band = 0; band < 3; band++) {
        var col = AuroraColors[band];
        float baseY = b.Y + b.Height * (0.2f + band * 0.11f);
        for (int x = b.X; x < b.Right; x += 6) {
          // auroraPhase, which advances only through Tick in mode 4, moves the later bands faster
          // (× 1.35 and × 1.7) than the first.
          float ph = x * 0.011f + auroraPhase * (1f + band * 0.35f) + band * 2.1f;
          float y = baseY + (float)Math.Sin(ph) * 30 + (float)Math.Sin(ph * 0.37f + band) * 18;
          float halfH = 60 + (float)Math.Sin(ph * 0.8f) * 25;
          // The strip alpha swings between 6 and 62; the floor keeps every strip slightly visible.
          int alpha = (int)(34 + 28 * Math.Sin(ph * 1.3f));
          if (alpha < 6) alpha = 6;
          var rect = new System.Drawing.RectangleF(x, y - halfH, 6, halfH * 2);
          // The two transparent colours only satisfy the constructor; InterpolationColors replaces
          // them with a transparent-to-peak-to-transparent blend centred on the band.
          using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(rect,
              System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, 90f)) {
            var blend = new System.Drawing.Drawing2D.ColorBlend(3) {
              Colors = new[] { System.Drawing.Color.FromArgb(0, col), System.Drawing.Color.FromArgb(alpha, col),
                System.Drawing.Color.FromArgb(0, col) },
              Positions = new[] { 0f, 0.5f, 1f }
            };
            br.InterpolationColors = blend;
            g.FillRectangle(br, rect);
          }
        }
      }
    }

    // ---------- Matrix: fallende Zeichenspalten ----------
    const int MatrixCol = 18;
    /// <summary>
    /// Glyphs per column, head included: at 18 px per cell a trail spans 198 px.
    /// </summary>
    const int MatrixTrail = 11;
    const string Glyphs = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ@#$%&*+=<>";
    /// <summary>
    /// dropY is each column's head position in pixels, and dropSpeed is its drop in pixels per
    /// matrix step (3–9).
    /// </summary>
    static float[] dropY, dropSpeed;
    static int matrixFrame;
    static float matrixAcc;
    /// <summary>
    /// The font and the trail brushes are created once and then reused on every paint.
    /// </summary>
    static System.Drawing.Font matrixFont;
    static System.Drawing.SolidBrush[] matrixBrushes;

    static void EnsureMatrix(int w, int h) {
      // One 18 px column per step plus one extra for the partial right edge: 600 px gives 34
      // columns.
      int cols = Math.Max(1, (w <= 0 ? 600 : w) / MatrixCol + 1);
      // Any change in column count rebuilds every column with new random heights, so resizing
      // restarts the rain.
      if (dropY != null && dropY.Length == cols) return;
      dropY = new float[cols]; dropSpeed = new float[cols];
      for (int i = 0; i < cols; i++) {
        dropY[i] = (float)(Rnd.NextDouble() * (h <= 0 ? 600 : h));
        dropSpeed[i] = 3 + (float)Rnd.NextDouble() * 6;
      }
    }
    static void TickMatrix(int w, int h) {
      EnsureMatrix(w, h);
      matrixFrame++;
      // A column resets only after its head passes the bottom by a whole trail length, so the tail
      // leaves the screen first.
      float hh = (h <= 0 ? 600 : h) + MatrixCol * MatrixTrail;
      for (int i = 0; i < dropY.Length; i++) {
        dropY[i] += dropSpeed[i];
        if (dropY[i] > hh) {
          // A column restarts up to 200 px above the top with a new speed, which staggers the
          // columns.
          dropY[i] = -(float)Rnd.NextDouble() * 200f;
          dropSpeed[i] = 3 + (float)Rnd.NextDouble() * 6;
        }
      }
    }
    static void PaintMatrix(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(1, 7, 3)))
        g.FillRectangle(bg, b);
      EnsureMatrix(b.Width, b.Height);
      if (matrixFont == null) matrixFont = new System.Drawing.Font("Consolas", 10, System.Drawing.FontStyle.Bold);
      if (matrixBrushes == null) {   // Kopf hell, Spur grün mit abnehmender Deckkraft
        matrixBrushes = new System.Drawing.SolidBrush[MatrixTrail];
        for (int t = 0; t < MatrixTrail; t++) {
          // Trail opacity falls linearly: t = 1 gives 209 and t = 10 gives 20; slot 0 is the
          // bright head.
          int a = (int)(230 * (1.0 - t / (double)MatrixTrail));
          matrixBrushes[t] = (t == 0)
            ? new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 210, 255, 220))
            : new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(a, 30, 230, 90));
        }
      }
      var hint = g.TextRenderingHint;
      g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
      for (int i = 0; i < dropY.Length; i++) {
        float x = b.X + i * MatrixCol;
        for (int t = 0; t < MatrixTrail; t++) {
          float y = b.Y + dropY[i] - t * MatrixCol;
          // Cells more than one cell above the top or below the bottom are skipped.
          if (y < b.Y - MatrixCol || y > b.Bottom) continue;
          // The glyph depends on column, trail slot and matrixFrame/4; the (t + 3) factor makes
          // each slot change at its own rate, so the trail flickers instead of scrolling as a
          // block.
          char gl = Glyphs[(i * 31 + t * 17 + matrixFrame / 4 * (t + 3)) % Glyphs.Length];
          g.DrawString(gl.ToString(), matrixFont, matrixBrushes[t], x, y);
        }
      }
      g.TextRenderingHint = hint;
    }

    // ---------- Aura: Radial-Verlauf oben ----------
    static void PaintAura(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(13, 14, 20)))
        g.FillRectangle(bg, b);
      // The glow centre sits above the top edge by an eighth of the height, so only the lower part
      // of a circle 1.15 × height in radius shows.
      int cx = b.X + b.Width / 2, cy = b.Y - b.Height / 8;
      int rx = (int)(b.Height * 1.15) + 1;
      int ry = (int)(b.Height * 1.15) + 1;
      using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
        path.AddEllipse(cx - rx, cy - ry, rx * 2, ry * 2);
        using (var br = new System.Drawing.Drawing2D.PathGradientBrush(path)) {
          br.CenterPoint = new System.Drawing.PointF(cx, cy);
          br.CenterColor = System.Drawing.Color.FromArgb(43, 29, 92);
          // The rim colour equals the base fill, so the gradient fades into the background without
          // an edge.
          br.SurroundColors = new[] { System.Drawing.Color.FromArgb(13, 14, 20) };
          // The ellipse extends well beyond b, so the fill is clipped to b and the earlier clip is
          // put back afterwards.
          var oldClip = g.Clip; g.SetClip(b);
          g.FillPath(br, path);
          g.Clip = oldClip; oldClip.Dispose();
        }
      }
    }

    // ---------- Bild: zentriert, Cover, mit optionalem Dim ----------
    static void PaintImage(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.SolidBrush(Theme.Back))
        g.FillRectangle(bg, b);     // Letterbox-Rand
      // Cover scaling uses the larger ratio: an 800 × 600 area with a 400 × 400 image gives s = 2,
      // an 800 × 800 draw at y = −100, and 100 px cropped at the top and at the bottom.
      float s = Math.Max((float)b.Width / image.Width, (float)b.Height / image.Height);
      float w = image.Width * s, h = image.Height * s;
      float x = b.X + (b.Width - w) / 2, y = b.Y + (b.Height - h) / 2;
      var oldInt = g.InterpolationMode;
      g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
      // Drawing errors are swallowed, leaving only the background fill underneath.
      try { g.DrawImage(image, x, y, w, h); } catch { }
      g.InterpolationMode = oldInt;
    }

    static void PaintStars(System.Drawing.Graphics g, System.Drawing.Rectangle b) {
      using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(b,
          System.Drawing.Color.FromArgb(12, 14, 32), System.Drawing.Color.FromArgb(3, 4, 12), 90f))
        g.FillRectangle(bg, b);
      EnsureStars(b.Width, b.Height);
      var old = g.SmoothingMode; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      foreach (Star s in stars) {
        // The twinkle factor swings between 0.2 and 1.0 as Tw advances 0.06 per Tick.
        float a2 = 0.6f + 0.4f * (float)Math.Sin(s.Tw);
        // Alpha ranges from 70 to 240, and the clamp below keeps it inside the 0–255 range that
        // Color.FromArgb accepts.
        int alpha = (int)(70 + 170 * s.Z * a2);
        alpha = alpha < 0 ? 0 : alpha > 255 ? 255 : alpha;
        // Nearer stars are larger: 0.7 px at Z 0 up to 2.6 px at Z 1.
        float size = 0.7f + s.Z * 1.9f;
        using (var br = new System.Drawing.SolidBrush(
            System.Drawing.Color.FromArgb(alpha, 236, 240, 255)))
          g.FillEllipse(br, s.X, s.Y, size, size);
      }
      g.SmoothingMode = old;
    }
}
}
