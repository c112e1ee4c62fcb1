// The stand-in host starts the radar as Decal would, and uses it as another plug-in would.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using RadarService;

static class Program {
	const int Cell = 0x7F7F001A;

	static void Main() {
		// The player stands at (84, 84) of an outdoor cell, facing north; 1.5 units are 1 px.
		Game.SetClientSize(800, 600);
		Game.SetRegion3D(new Rectangle(0, 0, 800, 600));
		Game.Host.Actions.Landcell = Cell;
		Game.Host.Actions.LocationX = 84;
		Game.Host.Actions.LocationY = 84;
		Radar radar = new Radar();
		Game.Load(radar);
		Game.RaiseLoginComplete();

		int plus = 1 << 2 | 1 << 7 | 0x7C00 | 1 << 17 | 1 << 22;
		RadarObjType portal = Radar.Instance.CreateBlip("portal", plus, Color.Magenta);
		RadarObjType monster = Radar.Instance.CreateType("monster", new int[] { 0x739C0, 1 << 12 }, new int[] { 0xFFFFFF }, new Color[] { Color.Red, Color.Orange }, new Color[] { Color.Yellow });
		RadarLineType path = Radar.Instance.CreateLine("path", Color.Cyan);
		RadarObject gate = Radar.Instance.AddObject(portal, Cell, 84, 129, 0);
		WorldObject mob = Game.CreateObject(0x5001, Cell, 129, 84, 0);
		RadarObject chaser = Radar.Instance.AddObject(monster, mob);
		Radar.Instance.AddLine(path, gate, chaser);

		for (int tick = 0; tick < 5; tick++) {
			Game.MoveObject(mob, Cell, 129, 84 - tick * 9, 0);
			Game.Loop();
			Hud hud = Game.Host.Render.Huds[0];
			Console.WriteLine("tick {0}: HUD at {1}, alpha {2}, {3} pixels drawn", tick, hud.Region, hud.Alpha, Drawn(hud.Surface));
			Thread.Sleep(1000);
		}
		Game.Host.Render.Huds[0].Surface.Save("radar.png", ImageFormat.Png);
		Console.WriteLine("saved {0}", Path.GetFullPath("radar.png"));
		Game.Unload(radar);
		Console.WriteLine("shut down: {0} HUDs on screen, Radar.Instance is {1}", Game.Host.Render.Huds.Count, Radar.Instance == null ? "null" : "set");
	}

	static int Drawn(Bitmap surface) {
		int count = 0;
		for (int x = 0; x < surface.Width; x++)
			for (int y = 0; y < surface.Height; y++)
				if (surface.GetPixel(x, y).A != 0)
					count++;
		return count;
	}
}
