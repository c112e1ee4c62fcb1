using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using RadarService;
using Xunit;

// The stand-in host is static, so the tests run one at a time (one class).
public class RadarTests : IDisposable {
	// An outdoor cell; the player stands at (84, 84) of it, facing north. Outdoors one pixel is
	// 1.5 location units (160 px a radar unit of 240), so 45 units north is 30 px: (60, 30).
	const int Cell = 0x7F7F001A;
	const int Centre = 1 << 12;
	static readonly int Red = Color.Red.ToArgb(), Lime = Color.Lime.ToArgb(), Blue = Color.Blue.ToArgb();
	Radar radar = new Radar();

	public RadarTests() {
		Game.SetClientSize(800, 600);
		CoreManager.Current.CharacterFilter.CharacterOptions = 0;
		Game.SetRegion3D(new Rectangle(0, 0, 800, 600));
		Game.Host.Actions.Landcell = Cell;
		Game.Host.Actions.LocationX = 84;
		Game.Host.Actions.LocationY = 84;
		Game.Host.Actions.LocationZ = 0;
		Game.Host.Actions.HeadingRadians = 0;
		Game.Load(radar);
		Game.RaiseLoginComplete();
	}

	public void Dispose() {
		Game.Unload(radar);
	}

	static Hud Screen => Game.Host.Render.Huds.Single();

	static int Argb(int x, int y) => Screen.Surface.GetPixel(x, y).ToArgb();

	static int Alpha(int x, int y) => Screen.Surface.GetPixel(x, y).A;

	static RadarObjType Blip(string name, int pattern, Color color) => Radar.Instance.CreateBlip(name, pattern, color);

	// A cell record listing one cell: its list starts at byte 48 when bytes 12 and 13 are zero,
	// and its count is the Int16 at byte 14.
	static byte[] Record(short visible) {
		byte[] record = new byte[50];
		record[14] = 1;
		BitConverter.GetBytes(visible).CopyTo(record, 48);
		return record;
	}

	[Fact]
	public void StartDrawsABlipOnTheHudAtTheViewsRightEdge_ShutdownTakesItDown() {
		Radar.Instance.AddObject(Blip("dot", Centre, Color.Red), Cell, 84, 129, 0);
		Game.Loop();
		Assert.Equal(new Rectangle(680, 0, 120, 120), Screen.Region);
		Assert.True(Screen.Enabled);
		Assert.Equal(255, Screen.Alpha);
		Assert.Equal(Red, Argb(60, 30));
		Game.Unload(radar);
		Game.Loop();
		Assert.Empty(Game.Host.Render.Huds);
		Assert.Null(Radar.Instance);
	}

	[Fact]
	public void FindTypeAndFindLineTypeFindTheCallersTypesByName() {
		RadarObjType blip = Blip("mob", Centre, Color.Red);
		RadarObjType border = Radar.Instance.CreateBorder("portal", 1, Color.Blue);
		RadarLineType line = Radar.Instance.CreateLine("mob", Color.Lime);
		Assert.Same(blip, Radar.Instance.FindType("mob"));
		Assert.Same(border, Radar.Instance.FindType("portal"));
		Assert.Same(line, Radar.Instance.FindLineType("mob"));
		Assert.Null(Radar.Instance.FindType("none"));
		Assert.Null(Radar.Instance.FindLineType("portal"));
	}

	[Fact]
	public void TypesDrawTheirPatternsInTheirColours() {
		// Blip bits 0 and 24 are the grid's corners (-2, -2) and (2, 2); border bits 0 and 9 are
		// the ring's (-3, -3) and (3, 0).
		Radar.Instance.AddObject(Blip("blip", 1 | 1 << 24, Color.Red), Cell, 84, 129, 0);
		Radar.Instance.AddObject(Radar.Instance.CreateBorder("border", 1 | 1 << 9, Color.Blue), Cell, 84, 84, 0);
		Radar.Instance.AddObject(Radar.Instance.CreateType("both", Centre, 1 << 9, Color.Lime, Color.Red), Cell, 84, 39, 0);
		Game.Loop();
		Assert.Equal(new[] { Red, Red, 0 }, new[] { Argb(58, 28), Argb(62, 32), Alpha(60, 30) });
		Assert.Equal(new[] { Blue, Blue, 0 }, new[] { Argb(57, 57), Argb(63, 60), Alpha(60, 60) });
		Assert.Equal(new[] { Lime, Red }, new[] { Argb(60, 90), Argb(63, 90) });
	}

	[Fact]
	public void ArrayTypesAndAddedStepsCycleOneStepATick() {
		// Two patterns and three colours: each list cycles on its own length.
		RadarObjType type = Radar.Instance.CreateBlip("cycle", new int[] { Centre, 1 }, new Color[] { Color.Red, Color.Lime });
		type.AddBlipColor(Color.Blue);
		Radar.Instance.AddObject(type, Cell, 84, 84, 0);
		Game.Loop();
		Assert.Equal(new[] { Red, 0 }, new[] { Argb(60, 60), Alpha(58, 58) });
		Game.Loop();
		Assert.Equal(new[] { Lime, 0 }, new[] { Argb(58, 58), Alpha(60, 60) });
		Game.Loop();
		Assert.Equal(Blue, Argb(60, 60));
	}

	[Fact]
	public void FixedObjectsAreDrawnAtTheirBearingAndDistanceFromThePlayer() {
		Radar.Instance.AddObject(Blip("fixed", Centre, Color.Red), Cell, 84, 151.5, 0);
		Game.Loop();
		Assert.Equal(Red, Argb(60, 15));
		// 15 px closer, then turned 0.5 rad right: 30 px at -0.5 rad is (60 + floor(-14.38), 60 - ceil(26.33)).
		Game.Host.Actions.LocationY = 106.5;
		Game.Loop();
		Assert.Equal(Red, Argb(60, 30));
		Game.Host.Actions.HeadingRadians = 0.5;
		Game.Loop();
		Assert.Equal(new[] { Red, 0 }, new[] { Argb(45, 33), Alpha(60, 30) });
	}

	[Fact]
	public void LiveObjectsFollowTheirPhysicsObject_CopiesStayWhereItWas() {
		// A landblock X byte past 0x7F: the player's place (from Landcell) and the object's (from
		// its physics block) must come out alike.
		const int Block = unchecked((int)0xA97F001A);
		Game.Host.Actions.Landcell = Block;
		WorldObject mob = Game.CreateObject(0x5001, Block, 84, 129, 0);
		Radar.Instance.AddObject(Blip("live", Centre, Color.Red), mob);
		Radar.Instance.AddObjectAtCoordsOf(Blip("copy", 1, Color.Blue), mob);
		Game.MoveObject(mob, Block, 84, 39, 0);
		Game.Loop();
		Assert.Equal(new[] { Red, Blue, 0 }, new[] { Argb(60, 90), Argb(58, 28), Alpha(60, 30) });
	}

	[Fact]
	public void TheListHoldsAnObjectOnce_AndReleasedObjectsAndTheirLinesLeaveIt() {
		RadarObjType type = Blip("dot", Centre, Color.Red);
		RadarObject still = Radar.Instance.AddObject(type, Cell, 84, 129, 0);
		Radar.Instance.AddObject(still);
		Radar.Instance.RemoveObject(still);
		WorldObject mob = Game.CreateObject(0x5002, Cell, 84, 39, 0);
		Radar.Instance.AddObject(type, mob);
		RadarObject copy = Radar.Instance.AddObject(type, mob);
		Radar.Instance.AddLine(Radar.Instance.CreateLine("to mob", Color.Lime), copy, copy);
		Game.Loop();
		Assert.Equal(new[] { 0, Red }, new[] { Alpha(60, 30), Argb(60, 90) });
		Game.ReleaseObject(mob);
		Game.Loop();
		Assert.Equal(0, Screen.Alpha);
	}

	[Fact]
	public void LinesRunBetweenObjectsAndBetweenPoints_UntilRemoved() {
		// Ends 15 and 45 px north, (60, 45) to (60, 15), one of them live; and 15 to 45 px south.
		RadarObjType point = Blip("point", 0, Color.Red);
		RadarObject near = Radar.Instance.AddObject(point, Cell, 84, 106.5, 0);
		RadarObject far = Radar.Instance.AddObject(point, Game.CreateObject(0x5003, Cell, 84, 151.5f, 0));
		RadarLine between = Radar.Instance.AddLine(Radar.Instance.CreateLine("one", Color.Red), near, far);
		Radar.Instance.AddLine(Radar.Instance.CreateLine("two", new Color[] { Color.Lime, Color.Blue }), Cell, 84, 61.5, 0, Cell, 84, 16.5, 0);
		Game.Loop();
		Assert.Equal(new[] { Red, Lime }, new[] { Argb(60, 30), Argb(60, 90) });
		Radar.Instance.RemoveLine(between);
		Game.Loop();
		Assert.Equal(new[] { 0, Blue }, new[] { Alpha(60, 30), Argb(60, 90) });
		Radar.Instance.AddLine(between);
		Game.Loop();
		Assert.Equal(Red, Argb(60, 30));
	}

	[Fact]
	public void IndoorsOnlyTheBlocksCellsThatTheRecordListsAreDrawn_OutdoorOnesAlways() {
		// Indoors one pixel is 0.5 location units, so 7.5 north is 15 px: (60, 45). Cell 0x0105's
		// record lists cell 0x0106.
		Game.SetCellFile(0x7F7F0105, Record(0x0106));
		Game.Host.Actions.Landcell = 0x7F7F0105;
		RadarObjType type = Blip("in", Centre, Color.Red);
		Radar.Instance.AddObject(type, 0x7F7F0106, 84, 91.5, 0);
		Radar.Instance.AddObject(type, 0x7F7F0107, 84, 99, 0);
		Radar.Instance.AddObject(type, 0x7E7F0106, 276, 106.5, 0);
		Radar.Instance.AddObject(type, 0x7F7F0001, 84, 76.5, 0);
		Radar.Instance.AddObject(type, 0x7F7F0105, 84, 69, 0);
		// Lines from 10.25 to 30.25 px north, 20.25 px east (x 80) and 19.75 px west (x 40).
		RadarLineType line = Radar.Instance.CreateLine("in", Color.Red);
		Radar.Instance.AddLine(line, 0x7F7F0106, 94.125, 89.125, 0, 0x7F7F0106, 94.125, 99.125, 0);
		Radar.Instance.AddLine(line, 0x7F7F0107, 74.125, 89.125, 0, 0x7F7F0107, 74.125, 99.125, 0);
		Game.Loop();
		Assert.Equal(new[] { Red, 0, 0, Red, Red }, new[] { Argb(60, 45), Alpha(60, 30), Alpha(60, 15), Argb(60, 75), Argb(60, 90) });
		Assert.Equal(new[] { Red, 0 }, new[] { Argb(80, 40), Alpha(40, 40) });
	}

	[Fact]
	public void ACellWhoseRecordIsMissingIsLookedUpAgainAtThePortalModeChange() {
		Game.Host.Actions.Landcell = 0x7F7F0108;
		Radar.Instance.AddObject(Blip("in", Centre, Color.Red), 0x7F7F0109, 84, 91.5, 0);
		Game.Loop();
		Game.SetCellFile(0x7F7F0108, Record(0x0109));
		Game.Loop();
		Assert.Equal(0, Screen.Alpha);
		Game.RaiseChangePortalMode();
		Game.Loop();
		Assert.Equal(Red, Argb(60, 45));
	}

	[Fact]
	public void LandcellChangedIsRaisedOnceForEachNewCell() {
		List<int> cells = new List<int>();
		Radar.Instance.LandcellChanged += (source, e) => cells.Add(e.Landcell);
		Game.Loop();
		Game.Loop();
		Game.Host.Actions.Landcell = Cell + 1;
		Game.Loop();
		Game.Loop();
		Assert.Equal(new[] { Cell, Cell + 1 }, cells);
	}

	[Fact]
	public void TheHudSitsInsideTheViewsRightEdge_OrPastItInAMuchWiderWindow() {
		Game.SetClientSize(1000, 600);
		CoreManager.Current.CharacterFilter.CharacterOptions = 0x200000;
		Game.Loop();
		Assert.Equal(new Rectangle(680, 0, 120, 120), Screen.Region);
		CoreManager.Current.CharacterFilter.CharacterOptions = 0;
		Game.SetRegion3D(new Rectangle(0, 10, 800, 500));
		Assert.Equal(new Rectangle(897, 10, 120, 120), Screen.Region);
		Game.SetRegion3D(new Rectangle(0, 10, 900, 500));
		Assert.Equal(new Rectangle(780, 10, 120, 120), Screen.Region);
	}

	[Fact]
	public void GraphicsResetDropsTheHud_AndTheNextTickMakesANewOne() {
		Radar.Instance.AddObject(Blip("dot", Centre, Color.Red), Cell, 84, 129, 0);
		// A reset before the first tick finds no HUD to drop.
		Game.RaiseGraphicsReset();
		Game.Loop();
		Hud first = Screen;
		Game.SetClientSize(1000, 600);
		Game.RaiseGraphicsReset();
		Assert.Empty(Game.Host.Render.Huds);
		Assert.False(first.Enabled);
		Game.Loop();
		Assert.NotSame(first, Screen);
		Assert.Equal(new Rectangle(897, 0, 120, 120), Screen.Region);
		Assert.Equal(Red, Argb(60, 30));
	}

	[Fact]
	public void ObjectsOffThePlayersLevelAreDimmedAndDrawnUnderneath() {
		Radar.Instance.AddObject(Blip("level", Centre, Color.Blue), Cell, 84, 129, 0);
		Radar.Instance.AddObject(Blip("above", 0x1FFFFFF, Color.Red), Cell, 84, 129, 6);
		Game.Loop();
		Assert.Equal(new[] { Blue, Color.FromArgb(127, 0, 0).ToArgb() }, new[] { Argb(60, 30), Argb(61, 30) });
	}

	[Fact]
	public void BeyondTheRadiusDistantTypesArePinnedToTheRim_OthersAreNotDrawn() {
		RadarObjType type = Blip("far", Centre, Color.Red);
		type.Distant = false;
		Radar.Instance.AddObject(type, Cell, 84, 204, 0);
		Game.Loop();
		Assert.Equal(0, Screen.Alpha);
		type.Distant = true;
		Game.Loop();
		Assert.Equal(255, Screen.Alpha);
		Assert.Equal(Red, Argb(60, 10));
	}

	[Fact]
	public void ALineRunningOutOfTheRadarIsCutAtTheRimOnItsBearing() {
		// From 15 px to 90 px north: without the cut its end (60, -30) would drop the whole line.
		Radar.Instance.AddLine(Radar.Instance.CreateLine("out", Color.Red), Cell, 84, 106.5, 0, Cell, 84, 219, 0);
		Game.Loop();
		Assert.Equal(new[] { Red, Red, 0 }, new[] { Argb(60, 40), Argb(60, 12), Alpha(60, 8) });
	}

	[Fact]
	public void DisabledTypesAndTypesMadeOfEmptyArraysDrawNothing() {
		RadarObjType disabled = Blip("off", Centre, Color.Red);
		disabled.Enabled = false;
		Radar.Instance.AddObject(disabled, Cell, 84, 129, 0);
		RadarLineType disabledLine = Radar.Instance.CreateLine("off", Color.Red);
		disabledLine.Enabled = false;
		Radar.Instance.AddLine(disabledLine, Cell, 84, 106.5, 0, Cell, 84, 151.5, 0);
		Radar.Instance.AddObject(Radar.Instance.CreateType("empty", new int[0], new int[0], new Color[0], new Color[0]), Cell, 84, 84, 0);
		Game.Loop();
		Assert.Equal(new[] { 0, 0 }, new[] { Screen.Alpha, Alpha(60, 30) });
	}
}
