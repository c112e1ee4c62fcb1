// Stand-in for Decal's wrappers: the host's services as the radar calls them, plus what the
// stand-in host (Game) sets. Not Decal itself; see the README.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Decal.Adapter.Wrappers {
	public class PluginHost {
		public HooksWrapper Actions { get; } = new HooksWrapper();
		public DecalWrapper Decal { get; } = new DecalWrapper();
		public RenderServiceWrapper Render { get; } = new RenderServiceWrapper();
	}

	/// <summary>
	/// The player as the game holds it; the host's part sets these.
	/// </summary>
	public class HooksWrapper {
		internal Dictionary<int, IntPtr> physicsObjects = new Dictionary<int, IntPtr>();

		public int Landcell { get; set; }
		public double LocationX { get; set; }
		public double LocationY { get; set; }
		public double LocationZ { get; set; }
		public double HeadingRadians { get; set; }
		public Rectangle Region3D { get; internal set; }

		/// <summary>
		/// The object's physics block, or IntPtr.Zero when the world holds no such object.
		/// </summary>
		public IntPtr PhysicsObject(int id) {
			IntPtr block;
			physicsObjects.TryGetValue(id, out block);
			return block;
		}
	}

	public class DecalWrapper {
		/// <summary>
		/// The game's window, as the user32 stand-in knows it.
		/// </summary>
		public IntPtr Hwnd { get; } = new IntPtr(0x10010);
	}

	public class RenderServiceWrapper {
		/// <summary>
		/// The HUDs on screen, for the host's part.
		/// </summary>
		public List<Hud> Huds { get; } = new List<Hud>();

		public Hud CreateHud(Rectangle region) {
			Hud hud = new Hud(region);
			Huds.Add(hud);
			return hud;
		}

		public void RemoveHud(Hud hud) {
			Huds.Remove(hud);
		}
	}

	/// <summary>
	/// An overlay on the game's screen. What is drawn on it stays on Surface, a bitmap of the
	/// region's size that the host's part can save or read pixels from. It copies pixels itself:
	/// libgdiplus's DrawImage can miss what SetPixel wrote to a bitmap that cairo holds as clear.
	/// </summary>
	public class Hud {
		internal Hud(Rectangle region) {
			Region = region;
			Surface = new Bitmap(region.Width, region.Height);
		}

		public Rectangle Region { get; set; }
		public bool Enabled { get; set; }
		public int Alpha { get; set; }
		public Bitmap Surface { get; }

		public void Clear(Rectangle area) {
			for (int x = area.Left; x < area.Right; x++)
				for (int y = area.Top; y < area.Bottom; y++)
					Surface.SetPixel(x, y, Color.Transparent);
		}

		public void BeginRender() {
		}

		/// <summary>
		/// Copies the image, scaled to the area, onto the surface.
		/// </summary>
		public void DrawImage(Image image, Rectangle area) {
			Bitmap source = (Bitmap)image;
			for (int x = 0; x < area.Width; x++)
				for (int y = 0; y < area.Height; y++)
					Surface.SetPixel(area.X + x, area.Y + y, source.GetPixel(x * source.Width / area.Width, y * source.Height / area.Height));
			// libgdiplus's SetPixel writes past cairo, so cairo takes a bitmap that it last cleared
			// for clear still and skips the drawer's next Clear. One pixel drawn through cairo and
			// put back makes that Clear run, as it does under GDI+.
			Color corner = source.GetPixel(0, 0);
			using (Graphics g = Graphics.FromImage(source)) {
				g.CompositingMode = CompositingMode.SourceCopy;
				g.FillRectangle(Brushes.Black, 0, 0, 1, 1);
			}
			source.SetPixel(0, 0, corner);
		}

		public void EndRender() {
		}
	}

	public class WorldObject {
		internal WorldObject(int id) {
			Id = id;
		}

		public int Id { get; }
	}
}
