using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using Decal.Interop.Input;

namespace RadarService {
	#region base

	/// <summary>
	/// Decal plugin to draw a radar blip with each instance of RadarObject and a line with each instance of RadarLine
	/// </summary>
	[FriendlyName("Radar Add-on")]
	public partial class Radar : PluginBase {

		#region fields

		static Radar instance;
		internal static HooksWrapper hooks;
		Hud hudRadar;
		Bitmap bmpRadar;
		TimerClass tmrTicker;
		List<RadarObject> lstObjects;
		List<RadarLine> lstLines;
		List<RadarObjType> lstTypes;
		List<RadarLineType> lstLineTypes;
		int currentCell;
		List<int> visibleCells;
		bool pending;
		int tick;
		static FileService fs = CoreManager.Current.Filter<FileService>();
		static int stretchUIflag = 0x200000;

		[DllImport("user32.dll")]
		static extern IntPtr GetClientRect(IntPtr hWnd, ref RECT rect);

		struct RECT {
			public int left;
			public int top;
			public int right;
			public int bottom;
		}


		#endregion

		#region accessors

		/// <summary>
		/// Returns a reference to the currently existing Radar instance if it exists - otherwise returns null
		/// </summary>
		public static Radar Instance {
			get {
				return instance;
			}
		}

		/// <summary>
		/// Returns the version number of Radar
		/// </summary>
		public static Version Version {
			get {
				return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			}
		}

		#endregion

		#region base methods

		protected override void Startup() {
			Core.CharacterFilter.LoginComplete += OnLoginComplete;
			Core.WorldFilter.ReleaseObject += OnReleaseObject;
			Core.CharacterFilter.ChangePortalMode += OnChangePortalMode;
			lstObjects = new List<RadarObject>();
			lstLines = new List<RadarLine>();
			lstTypes = new List<RadarObjType>();
			lstLineTypes = new List<RadarLineType>();
			instance = this;
			currentCell = -1;
			visibleCells = new List<int>();
			pending = false;
			tick = 0;
			hooks = this.Host.Actions;
		}

		/// <summary>
		/// Starts drawing: the radar follows the 3D view and ticks every second.
		/// </summary>
		void OnLoginComplete(object sender, EventArgs e) {
			RegionChange3D += OnRegionChange3D;
			GraphicsReset += OnGraphicsReset;
			tmrTicker = new TimerClass();
			tmrTicker.Timeout += Tick;
			tmrTicker.Start(1000);
		}

		protected override void Shutdown() {
			if (tmrTicker != null) {
				tmrTicker.Stop();
				tmrTicker.Timeout -= Tick;
			}
			Core.CharacterFilter.LoginComplete -= OnLoginComplete;
			Core.WorldFilter.ReleaseObject -= OnReleaseObject;
			Core.CharacterFilter.ChangePortalMode -= OnChangePortalMode;
			RegionChange3D -= OnRegionChange3D;
			GraphicsReset -= OnGraphicsReset;
			if (hudRadar != null) {
				hudRadar.Enabled = false;
				Host.Render.RemoveHud(hudRadar);
			}
			instance = null;
		}

		/// <summary>
		/// Only retries a cell lookup that failed earlier; otherwise it does nothing.
		/// </summary>
		void OnChangePortalMode(object sender, ChangePortalModeEventArgs e) {
			if (!pending)
				return;
			pending = false;
			UpdateVisibleCells();
		}

		void OnReleaseObject(object sender, ReleaseObjectEventArgs e) {
			// Removal happens in a second pass because removing from a List during foreach throws.
			// Every object following the released id is dropped, including duplicates, and so is
			// every line with an end following it.
			List<RadarObject> toRemove = new List<RadarObject>();
			foreach (RadarObject obj in lstObjects) {
				if (obj.Id == e.Released.Id)
					toRemove.Add(obj);
			}
			foreach (RadarObject obj in toRemove)
				lstObjects.Remove(obj);
			List<RadarLine> linesToRemove = new List<RadarLine>();
			foreach (RadarLine line in lstLines) {
				if (line.StartId == e.Released.Id || line.EndId == e.Released.Id)
					linesToRemove.Add(line);
			}
			foreach (RadarLine line in linesToRemove)
				lstLines.Remove(line);
		}

		void OnRegionChange3D(object sender, RegionChange3DEventArgs e) {
			if (hudRadar != null) {
				// The radar is 120 px square. By default it sits against the right edge inside the
				// 3D view.
				int x = e.Rect.Right - 120;
				// When that option bit is clear and the window is over 100 px wider than the 3D
				// view, the radar moves just past the view's right edge instead.
				if ((Core.CharacterFilter.CharacterOptions & stretchUIflag) == 0) {
					RECT rect = new RECT();
					GetClientRect(Host.Decal.Hwnd, ref rect);
					if (rect.right - rect.left - e.Rect.Width > 100)
						x = e.Rect.Right + 97;
				}
				hudRadar.Region = new Rectangle(x, e.Rect.Top, 120, 120);
			}
		}

		/// <summary>
		/// Dropping both references makes the next Tick build a new HUD and bitmap.
		/// </summary>
		void OnGraphicsReset(object sender, EventArgs e) {
			if (hudRadar != null) {
				hudRadar.Enabled = false;
				Host.Render.RemoveHud(hudRadar);
			}
			hudRadar = null;
			bmpRadar = null;
		}

		/// <summary>
		/// Returns (tick % limit), used to create effects in the radar
		/// </summary>
		/// <returns>(tick % limit), where tick is incremented on every radar update from 0</returns>
		internal int GetCycle(int size) {
			// size must be above zero, or this throws. Callers pass list counts, and those are
			// never below one.
			return (tick % size);
		}

		/// <summary>
		/// Rebuilds the set of cells seen from the player's cell. When the player is outdoors (bits
		/// 0xFF00 are zero), the set stays empty because filtering is skipped outdoors.
		/// </summary>
		void UpdateVisibleCells() {
			visibleCells.Clear();
			if ((Host.Actions.Landcell & 0xFF00) == 0)
				return;
			// The player's own cell is always in the set, stored as its low 16 bits to match the
			// lookups in Tick.
			visibleCells.Add(Host.Actions.Landcell & 0xFFFF);
			byte[] cellBlockInfo = fs.GetCellFile(Host.Actions.Landcell);
			// If the cell file is not available yet, only the player's own cell counts for now.
			// pending makes the next portal-mode change retry the lookup.
			if (cellBlockInfo == null) {
				pending = true;
				return;
			}
			// The start of the list is computed from bytes 12 and 13, and the entry count is read
			// as an Int16 at byte 14. Each entry is an Int16 cell number.
			int pos = cellBlockInfo[12] * 2 + cellBlockInfo[13] * 8 + 48;
			for (int i = 0; i < BitConverter.ToInt16(cellBlockInfo, 14); i++)
				visibleCells.Add(BitConverter.ToInt16(cellBlockInfo, pos + i * 2));
		}

		/// <summary>
		/// Draws all radar objects and lines.
		/// </summary>
		private void Tick(Timer source) {
			// Visible cells are rebuilt before LandcellChanged fires, so handlers already see the
			// set for the new cell.
			if (Host.Actions.Landcell != currentCell) {
				UpdateVisibleCells();
				currentCell = Host.Actions.Landcell;
				if (LandcellChanged != null) {
					LandcellChanged(this, new LandcellChangedEventArgs(Host.Actions.Landcell));
				}
			}
			int drawn = 0;
			// The HUD is recreated here whenever it is null, including after OnGraphicsReset drops
			// it.
			if (hudRadar == null) {
				// Placement matches OnRegionChange3D. This covers the first tick, before any
				// region event has arrived.
				int x = Host.Actions.Region3D.Right - 120;
				if ((Core.CharacterFilter.CharacterOptions & stretchUIflag) == 0) {
					RECT rect = new RECT();
					GetClientRect(Host.Decal.Hwnd, ref rect);
					if (rect.right - rect.left - Host.Actions.Region3D.Width > 100)
						x = Host.Actions.Region3D.Right + 97;
				}
				hudRadar = Host.Render.CreateHud(new Rectangle(x, Host.Actions.Region3D.Top, 120, 120));
				bmpRadar = new Bitmap(120, 120);
			}
			using (Graphics g = Graphics.FromImage(bmpRadar))
				g.Clear(Color.Transparent);
			// Same conversion as in AddObject: the map column is the cell's top byte times 8 plus
			// the local X in 24-unit steps, shifted by 1019.5 and scaled down by 10. Because
			// Landcell is a signed int, a top byte of 0x80 or more makes the quotient negative,
			// and adding 0x800 (256 * 8) corrects it. For example, top byte 0x80 gives -1024 +
			// 2048 = 1024, and LocationX 96 adds 4, so (1028 - 1019.5) / 10 = 0.85.
			double myX = ((((Host.Actions.Landcell & 0xFF000000) / 0x200000) + (((Host.Actions.Landcell & 0xFF000000) / 0x200000) < 0 ? 0x800 : 0)) + Host.Actions.LocationX / 24d - 1019.5) / 10d;  // Column
			// The Y byte never reaches the sign bit, so it needs no correction: (cell &
			// 0x00FF0000) / 0x2000 is that byte times 8.
			double myY = ((((Host.Actions.Landcell & 0x00FF0000) / 0x2000)) + Host.Actions.LocationY / 24d - 1019.5) / 10d;
			bool outdoors = (Host.Actions.Landcell & 0x0000FF00) == 0;
			// Pass 0 draws only items off the player's level and pass 1 only items at it, so items
			// at the player's level are painted last and end up on top.
			for (int round = 0; round < 2; round++) {
				foreach (RadarLine line in lstLines) {
					// Indoors, a line is drawn only if either end is outdoors, or both ends lie in
					// the player's block (the upper 16 bits) and in a cell seen from the player's
					// cell.
					if (outdoors || ((line.StartLandCell & 0xff00) == 0) || ((line.EndLandCell & 0xff00) == 0) || ((Host.Actions.Landcell >> 16 == line.StartLandCell >> 16) && visibleCells.Contains(line.StartLandCell & 0xFFFF) && (Host.Actions.Landcell >> 16 == line.EndLandCell >> 16) && visibleCells.Contains(line.EndLandCell & 0xFFFF))) {
						if ((line.AtPlayerLevel ? 0 : 1) + round == 1)
							drawn += line.Draw(bmpRadar, myX, myY, Host.Actions.LocationZ, Host.Actions.HeadingRadians, outdoors) ? 1 : 0;
					}
				}
				foreach (RadarObject obj in lstObjects) {
					// Same rule for objects: outdoors objects always pass, indoor ones need the
					// player's block and a visible cell.
					if (outdoors || ((obj.Landcell & 0xff00) == 0) || ((Host.Actions.Landcell >> 16 == obj.Landcell >> 16) && visibleCells.Contains(obj.Landcell & 0xFFFF))) {
						if ((obj.AtPlayerLevel ? 0 : 1) + round == 1)
							drawn += obj.Draw(bmpRadar, myX, myY, Host.Actions.LocationZ, Host.Actions.HeadingRadians, outdoors) ? 1 : 0;
					}
				}
			}
			hudRadar.Clear(new Rectangle(0, 0, 120, 120));
			hudRadar.BeginRender();
			hudRadar.DrawImage(bmpRadar, new Rectangle(0, 0, 120, 120));
			hudRadar.EndRender();
			hudRadar.Enabled = true;
			// The overlay is made fully transparent rather than disabled when nothing landed
			// inside the radar, so an empty radar shows nothing.
			if ((lstObjects.Count == 0 && lstLines.Count == 0) || drawn == 0)
				hudRadar.Alpha = 0;
			else
				hudRadar.Alpha = 255;
			// The counter drives GetCycle, so every tick advances each multi-pattern or
			// multi-colour type by one step.
			tick++;
		}

		#endregion

		#region methods

		/// <summary>
		/// Adds the specified WorldObject as a RadarObject.
		/// </summary>
		/// <param name="type">RadarObjType that determines how this object will be drawn - use CreateType, CreateBlip, or CreateBorder to create one</param>
		/// <param name="obj">WorldObject to use as a reference for this RadarObject's position</param>
		/// <returns>RadarObject with the specified characteristics - will not return null</returns>
		public RadarObject AddObject(RadarObjType type, WorldObject obj) {
			RadarObject toReturn = new RadarObject(type, obj);
			lstObjects.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Adds a RadarObject with the given location and does not associate it with an in-game object.
		/// </summary>
		/// <param name="type">RadarObjType that determines how this object will be drawn - use CreateType, CreateBlip, or CreateBorder</param>
		/// <param name="landCell">Landcell of this RadarObject - use physicsObject->CELL</param>
		/// <param name="locationX">Coordinates of this RadarObject relative to its landcell - use physicsObject->X</param>
		/// <param name="locationY">Coordinates of this RadarObject relative to its landcell - use physicsObject->Y</param>
		/// <param name="locationZ">Coordinates of this RadarObject relative to its landcell - use physicsObject->Z</param>
		/// <returns>RadarObject with the specified characteristics - will not return null </returns>
		public RadarObject AddObject(RadarObjType type, int landCell, double locationX, double locationY, double locationZ) {
			double eW, nS;
			// Converts cell-relative coordinates to radar units. See the worked example in Tick;
			// the sign fix for the top byte is the same.
			eW = ((((landCell & 0xFF000000) / 0x200000) + (((landCell & 0xFF000000) / 0x200000) < 0 ? 0x800 : 0)) + locationX / 24d - 1019.5) / 10d;
			nS = ((((landCell & 0x00FF0000) / 0x2000)) + locationY / 24d - 1019.5) / 10d;
			RadarObject toReturn = new RadarObject(type, landCell, eW, nS, locationZ);
			lstObjects.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Adds a RadarObject at the current position of the specified WorldObject without following it afterwards.
		/// </summary>
		/// <param name="type">RadarObjType that determines how this object will be drawn - use CreateType, CreateBlip, or CreateBorder</param>
		/// <param name="obj">WorldObject whose current position is used</param>
		/// <returns>RadarObject with the specified characteristics - will not return null</returns>
		public RadarObject AddObjectAtCoordsOf(RadarObjType type, WorldObject obj) {
			// Position is read once here, so this object stays put even if the world object later
			// moves.
			IntPtr pObj = Host.Actions.PhysicsObject(obj.Id);
			// Three floats (X, Y, Z) are copied from this offset of the physics object. The block
			// bytes come from 0x4f and 0x4e, and the cell comes from 0x4c.
			IntPtr posPointer = new IntPtr(pObj.ToInt32() + 0x84);
			byte[] buffer = new byte[12];
			Marshal.Copy(posPointer, buffer, 0, 12);
			float posX = BitConverter.ToSingle(buffer, 0);
			float posY = BitConverter.ToSingle(buffer, 0x4);
			float posZ = BitConverter.ToSingle(buffer, 0x8);
			// This form uses the unsigned bytes directly, so it needs no sign correction, unlike
			// the Landcell-based formula.
			double eW = ((Marshal.ReadByte(pObj, 0x4f) * 8) + (posX / 24.0f) - 1019.5) / 10.0;
			double nS = ((Marshal.ReadByte(pObj, 0x4e) * 8) + (posY / 24.0f) - 1019.5) / 10.0;
			int landCell = Marshal.ReadInt32(pObj, 0x4c);
			RadarObject toReturn = new RadarObject(type, landCell, eW, nS, posZ);
			lstObjects.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Adds this instance of RadarObject to the list if it is not already contained.
		/// </summary>
		/// <param name="toAdd">RadarObject to add</param>
		public void AddObject(RadarObject toAdd) {
			// Adding an instance that is already listed has no effect. The typed AddObject
			// overloads, by contrast, always append a new entry.
			if (!lstObjects.Contains(toAdd))
				lstObjects.Add(toAdd);
		}

		/// <summary>
		/// Removes the specified RadarObject from the list if it is contained.
		/// </summary>
		/// <param name="toRemove">RadarObject to remove</param>
		public void RemoveObject(RadarObject toRemove) {
			if (lstObjects.Contains(toRemove))
				lstObjects.Remove(toRemove);
		}

		/// <summary>
		/// Adds a line between two objects, using the specified RadarLineType to determine its appearance.
		/// </summary>
		/// <param name="type">RadarLineType that determines the color and pattern of this line - use CreateLine to create one</param>
		/// <param name="start">Object used as a reference to draw this line from</param>
		/// <param name="end">Object used as a reference to draw this line to</param>
		/// <returns>RadarLine with the specified characteristics - will not return null</returns>
		public RadarLine AddLine(RadarLineType type, RadarObject start, RadarObject end) {
			RadarLine toReturn = new RadarLine(type, start, end);
			lstLines.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Adds a line between two points and does not associate them with in-game objects, using the specified RadarLineType to determine its appearance.
		/// </summary>
		/// <param name="type">RadarLineType that determines the color and pattern of this line - use CreateLine to create one</param>
		/// <param name="startLandCell">Landcell of the starting point of this line - use physicsObject->CELL</param>
		/// <param name="startX">Coordinates of the starting point of this line relative to its landcell - use physicsObject->X</param>
		/// <param name="startY">Coordinates of the starting point of this line relative to its landcell - use physicsObject->Y</param>
		/// <param name="startZ">Coordinates of the starting point of this line relative to its landcell - use physicsObject->Z</param>
		/// <param name="endLandCell">Landcell of the ending point of this line - use physicsObject->CELL</param>
		/// <param name="endX">Coordinates of the ending point of this line relative to its landcell - use physicsObject->X</param>
		/// <param name="endY">Coordinates of the ending point of this line relative to its landcell - use physicsObject->Y</param>
		/// <param name="endZ">Coordinates of the ending point of this line relative to its landcell - use physicsObject->Z</param>
		/// <returns>RadarLine with the specified characteristics - will not return null</returns>
		public RadarLine AddLine(RadarLineType type, int startLandCell, double startX, double startY, double startZ, int endLandCell, double endX, double endY, double endZ) {
			double sX, sY, eX, eY;
			sX = ((((startLandCell & 0xFF000000) / 0x200000) + (((startLandCell & 0xFF000000) / 0x200000) < 0 ? 0x800 : 0)) + startX / 24d - 1019.5) / 10d;
			sY = ((((startLandCell & 0x00FF0000) / 0x2000)) + startY / 24d - 1019.5) / 10d;
			eX = ((((endLandCell & 0xFF000000) / 0x200000) + (((endLandCell & 0xFF000000) / 0x200000) < 0 ? 0x800 : 0)) + endX / 24d - 1019.5) / 10d;
			eY = ((((endLandCell & 0x00FF0000) / 0x2000)) + endY / 24d - 1019.5) / 10d;
			RadarLine toReturn = new RadarLine(type, startLandCell, sX, sY, startZ, endLandCell, eX, eY, endZ);
			lstLines.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Adds this instance of RadarLine to the list if it is not already contained.
		/// </summary>
		/// <param name="toAdd">RadarLine to add</param>
		public void AddLine(RadarLine toAdd) {
			if (!lstLines.Contains(toAdd))
				lstLines.Add(toAdd);
		}

		/// <summary>
		/// Removes the specified RadarLine from the list if it is contained.
		/// </summary>
		/// <param name="toRemove">RadarLine to remove</param>
		public void RemoveLine(RadarLine toRemove) {
			if (lstLines.Contains(toRemove))
				lstLines.Remove(toRemove);
		}

		/// <summary>
		/// Creates a RadarObjType with the given characteristics
		/// </summary>
		/// <param name="name">Used to search RadarObjType objects with FindType</param>
		/// <param name="blipPattern">The form of the blip, represented as a 25-bit number (the least significant bit is ignored for space reasons) - see README</param>
		/// <param name="borderPattern">The form of the border, represented as a 24-bit number - see README</param>
		/// <param name="blipColor">Self-explanatory</param>
		/// <param name="borderColor">Self-explanatory</param>
		/// <returns>New instance of RadarObjType - will not return null</returns>
		public RadarObjType CreateType(string name, int blipPattern, int borderPattern, Color blipColor, Color borderColor) {
			// The calling assembly is recorded as the owning plugin. This is the assembly that
			// called CreateType, not this one.
			RadarObjType toReturn = new RadarObjType(name, Assembly.GetCallingAssembly().GetName().Name, blipPattern, borderPattern, blipColor, borderColor);
			lstTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Creates a RadarObjType with multiple patterns and colors, cycling over the patterns every second
		/// </summary>
		/// <param name="name">Used to search RadarObjType objects with FindType</param>
		/// <param name="blipPatterns">The forms of the blip, represented as 25-bit numbers (the least significant bit is ignored for space reasons) - see README</param>
		/// <param name="borderPatterns">The forms of the border, represented as 24-bit number - see README</param>
		/// <param name="blipColors">Self-explanatory</param>
		/// <param name="borderColors">Self-explanatory</param>
		/// <returns>New instance of RadarObjType - will not return null</returns>
		public RadarObjType CreateType(string name, int[] blipPatterns, int[] borderPatterns, Color[] blipColors, Color[] borderColors) {
			// With an empty array the type falls back to pattern 0 or Transparent. The first
			// element goes to the constructor and the rest are appended in order as cycle steps.
			RadarObjType toReturn = new RadarObjType(name, Assembly.GetCallingAssembly().GetName().Name, blipPatterns.Length > 0 ? blipPatterns[0] : 0, borderPatterns.Length > 0 ? borderPatterns[0] : 0, blipColors.Length > 0 ? blipColors[0] : Color.Transparent, borderColors.Length > 0 ? borderColors[0] : Color.Transparent);
			if (blipPatterns.Length > 1)
				for (int i = 1; i < blipPatterns.Length; i++)
					toReturn.AddBlipPattern(blipPatterns[i]);
			if (borderPatterns.Length > 1)
				for (int i = 1; i < borderPatterns.Length; i++)
					toReturn.AddBorderPattern(borderPatterns[i]);
			if (blipColors.Length > 1)
				for (int i = 1; i < blipColors.Length; i++)
					toReturn.AddBlipColor(blipColors[i]);
			if (borderColors.Length > 1)
				for (int i = 1; i < borderColors.Length; i++)
					toReturn.AddBorderColor(borderColors[i]);
			lstTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Creates a partial RadarObjType containing only information about the blip - the border will not be drawn and can be changed later
		/// </summary>
		/// <param name="name">Used to search RadarObjType objects with FindType</param>
		/// <param name="blipPattern">The form of the blip, represented as a 25-bit number (the least significant bit is ignored for space reasons) - see README</param>
		/// <param name="blipColor">Self-explanatory</param>
		/// <returns>New instance of RadarObjType - will not return null</returns>
		public RadarObjType CreateBlip(string name, int blipPattern, Color blipColor) {
			RadarObjType toReturn = new RadarObjType(name, Assembly.GetCallingAssembly().GetName().Name, blipPattern, 0, blipColor, Color.Transparent);
			lstTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Creates a RadarObjType containing multiple patterns and colors for a blip, cycling over the patterns every second - no border will be drawn, and one can be added later
		/// </summary>
		/// <param name="name">Used to search RadarObjType objects with FindType</param>
		/// <param name="blipPatterns">The forms of the blip, represented as 25-bit numbers (the least significant bit is ignored for space reasons) - see README</param>
		/// <param name="blipColors">Self-explanatory</param>
		/// <returns>New instance of RadarObjType - will not return null</returns>
		public RadarObjType CreateBlip(string name, int[] blipPatterns, Color[] blipColors) {
			RadarObjType toReturn = new RadarObjType(name, Assembly.GetCallingAssembly().GetName().Name, blipPatterns.Length > 0 ? blipPatterns[0] : 0, 0, blipColors.Length > 0 ? blipColors[0] : Color.Transparent, Color.Transparent);
			if (blipPatterns.Length > 1)
				for (int i = 1; i < blipPatterns.Length; i++)
					toReturn.AddBlipPattern(blipPatterns[i]);
			if (blipColors.Length > 1)
				for (int i = 1; i < blipColors.Length; i++)
					toReturn.AddBlipColor(blipColors[i]);
			lstTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Creates a partial RadarObjType containing only information about the border - the blip will not be draw and can be changed later
		/// </summary>
		/// <param name="name">Used to search RadarObjType objects with FindType</param>
		/// <param name="borderPattern">The form of the border, represented as a 24-bit number - see README</param>
		/// <param name="borderColor">Self-explanatory</param>
		/// <returns>New instance of RadarObjType - will not return null</returns>
		public RadarObjType CreateBorder(string name, int borderPattern, Color borderColor) {
			RadarObjType toReturn = new RadarObjType(name, Assembly.GetCallingAssembly().GetName().Name, 0, borderPattern, Color.Transparent, borderColor);
			lstTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Creates a RadarObjType containing multiple patterns and colors for a border, cycling over the patterns every second - no blip will be drawn, and one can be added later
		/// </summary>
		/// <param name="name">Used to search RadarObjType objects with FindType</param>
		/// <param name="borderPatterns">The forms of the border, represented as 24-bit number - see README</param>
		/// <param name="borderColors">Self-explanatory</param>
		/// <returns>New instance of RadarObjType - will not return null</returns>
		public RadarObjType CreateBorder(string name, int[] borderPatterns, Color[] borderColors) {
			RadarObjType toReturn = new RadarObjType(name, Assembly.GetCallingAssembly().GetName().Name, 0, borderPatterns.Length > 0 ? borderPatterns[0] : 0, Color.Transparent, borderColors.Length > 0 ? borderColors[0] : Color.Transparent);
			if (borderPatterns.Length > 1)
				for (int i = 1; i < borderPatterns.Length; i++)
					toReturn.AddBorderPattern(borderPatterns[i]);
			if (borderColors.Length > 1)
				for (int i = 1; i < borderColors.Length; i++)
					toReturn.AddBorderColor(borderColors[i]);
			lstTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Creates a RadarLineType with the given color
		/// </summary>
		/// <param name="name">Used to search RadarLineType objects with FindType</param>
		/// <param name="color">Self-explanatory</param>
		/// <returns>New instance of RadarLineType - will not return null</returns>
		public RadarLineType CreateLine(string name, Color color) {
			RadarLineType toReturn = new RadarLineType(name, Assembly.GetCallingAssembly().GetName().Name, color);
			lstLineTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Creates a RadarLineType with multiple colors, cycling over them every second - these are listed from 0 to length-1
		/// </summary>
		/// <param name="name">Used to search RadarLineType objects with FindType</param>
		/// <param name="colors">Self-explanatory</param>
		/// <returns>New instance of RadarLineType - will not return null</returns>
		public RadarLineType CreateLine(string name, Color[] colors) {
			// An empty array yields a single Transparent colour.
			RadarLineType toReturn = new RadarLineType(name, Assembly.GetCallingAssembly().GetName().Name, colors.Length == 0 ? Color.Transparent : colors[0]);
			if (colors.Length > 1)
				for (int i = 1; i < colors.Length; i++)
					toReturn.AddColor(colors[i]);
			lstLineTypes.Add(toReturn);
			return toReturn;
		}

		/// <summary>
		/// Finds a RadarObjType that the calling plugin created with CreateType, CreateBlip, or CreateBorder
		/// </summary>
		/// <param name="name">Name the type was created with</param>
		/// <returns>The calling plugin's RadarObjType of that name, or null if there is none</returns>
		public RadarObjType FindType(string name) {
			string plugin = Assembly.GetCallingAssembly().GetName().Name;
			return lstTypes.Find(type => type.Name == name && type.Plugin == plugin);
		}

		/// <summary>
		/// Finds a RadarLineType that the calling plugin created with CreateLine
		/// </summary>
		/// <param name="name">Name the type was created with</param>
		/// <returns>The calling plugin's RadarLineType of that name, or null if there is none</returns>
		public RadarLineType FindLineType(string name) {
			string plugin = Assembly.GetCallingAssembly().GetName().Name;
			return lstLineTypes.Find(type => type.Name == name && type.Plugin == plugin);
		}

		internal IntPtr GetPhysicsObject(int objectId) {
			return hooks.PhysicsObject(objectId);
		}

		internal double PlayerZ {
			get {
				return hooks.LocationZ;
			}
		}

		#endregion

		#region event

		/// <summary>
		/// Represents a method that handles the event raised when the player crosses a landcell boundary
		/// </summary>
		public event LandcellChangedEventHandler LandcellChanged;
		#endregion
	}

	#endregion

	/// <summary>
	/// Provides data for LandcellChanged - includes the landcell of the player's new position
	/// </summary>
	public struct LandcellChangedEventArgs {
		/// <summary>
		/// Contains the new landcell of the player
		/// </summary>
		public int Landcell;

		internal LandcellChangedEventArgs(int landcell) {
			Landcell = landcell;
		}
	}

	/// <summary>
	/// Represents a type of RadarObject - determines the pattern, color, and other display characteristics of a RadarObject of this type
	/// </summary>
	public class RadarObjType {
		SortedList<int, int> blipPatterns;
		SortedList<int, int> borderPatterns;
		SortedList<int, Color> blipColors;
		SortedList<int, Color> borderColors;
		string name;
		string plugin;
		bool enabled;
		bool distant;
		/// <summary>
		/// This is a 5x5 grid read row by row from the top left: bit 0 is (-2,-2) and bit 24 is
		/// (2,2).
		/// </summary>
		static int[] blipX = { -2, -1, 0, 1, 2 ,-2, -1, 0, 1, 2, -2, -1, 0, 1, 2, -2, -1, 0, 1, 2 ,-2, -1, 0, 1, 2};
		static int[] blipY = { -2, -2, -2, -2, -2, -1, -1, -1, -1, -1, 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 2, 2, 2, 2, 2 };
		/// <summary>
		/// These are the 24 ring pixels at distance 3, going clockwise from the top-left corner.
		/// </summary>
		static int[] borderX = { -3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2, -3, -3, -3, -3, -3, -3};
		static int[] borderY = { -3, -3, -3, -3, -3, -3, -3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2 };

		/// <summary>
		/// Each list starts with exactly one entry at key 0, so the cycling getters always have at
		/// least one value.
		/// </summary>
		internal RadarObjType(string name, string plugin, int blipPattern, int borderPattern, Color blipColor, Color borderColor) {
			this.name = name;
			this.plugin = plugin;
			blipPatterns = new SortedList<int, int>();
			BlipPattern = blipPattern;
			borderPatterns = new SortedList<int, int>();
			BorderPattern = borderPattern;
			blipColors = new SortedList<int, Color>();
			blipColors.Add(0, blipColor);
			borderColors = new SortedList<int, Color>();
			borderColors.Add(0, borderColor);
			enabled = true;
			distant = true;
		}

		#region accessors

		/// <summary>
		/// Returns the name of the plugin that created this object type.
		/// </summary>
		public string Plugin {
			get {
				return plugin;
			}
		}

		/// <summary>
		/// Returns the name string associated with the object type.
		/// </summary>
		public string Name {
			get {
				return name;
			}
		}

		/// <summary>
		/// Gets or sets the pattern, represented as a 25-bit number (the least significant bit is ignored for space reasons) - see README.
		/// </summary>
		public int BlipPattern {
			get {
				// Keys stay 0..Count-1 because additions always use Count as the key. tick % Count
				// therefore picks a valid entry, and each list cycles on its own length.
				return blipPatterns[Radar.Instance.GetCycle(blipPatterns.Count)];
			}
			set {
				blipPatterns.Clear();
				// The mask keeps the low 25 bits, one per blip pixel. The setter also discards any
				// added cycle steps.
				blipPatterns.Add(0, value & 0x1FFFFFF);
			}
		}

		/// <summary>
		/// Adds an additional blip pattern.  Blip patterns and colors are cycled through every second.
		/// </summary>
		/// <param name="pattern">The pattern, represented as a 25-bit number (the least significant bit is ignored for space reasons) - see README.</param>
		public void AddBlipPattern(int pattern) {
			blipPatterns.Add(blipPatterns.Count, pattern & 0x1FFFFFF);
		}

		/// <summary>
		/// Adds the specified blip patterns.  Blip patterns and colors are cycled through every second.
		/// </summary>
		/// <param name="patterns">The patterns, represented as 25-bit numbers (the least significant bit is ignored for space reasons) - see README.</param>
		public void AddBlipPatterns(List<int> patterns) {
			foreach (int pattern in patterns)
				blipPatterns.Add(blipPatterns.Count, pattern & 0x1FFFFFF);
		}

		/// <summary>
		/// Adds the specified blip patterns.  Blip patterns and colors are cycled through every second.
		/// </summary>
		/// <param name="patterns">The patterns, represented as 25-bit numbers (the least significant bit is ignored for space reasons) - see README.</param>
		public void AddBlipPatterns(params int[] patterns) {
			foreach (int pattern in patterns)
				blipPatterns.Add(blipPatterns.Count, pattern & 0x1FFFFFF);
		}

		/// <summary>
		/// Gets or sets the pattern, represented as a 24-bit number - see README.
		/// </summary>
		public int BorderPattern {
			get {
				return borderPatterns[Radar.Instance.GetCycle(borderPatterns.Count)];
			}
			set {
				borderPatterns.Clear();
				// The mask keeps 24 bits, one per border pixel.
				borderPatterns.Add(0, value & 0xFFFFFF);
			}
		}

		/// <summary>
		/// Adds an additional border pattern.  Border patterns and colors are cycled through every second.
		/// </summary>
		/// <param name="pattern">The pattern, represented as a 24-bit number - see README.</param>
		public void AddBorderPattern(int pattern) {
			borderPatterns.Add(borderPatterns.Count, pattern & 0xFFFFFF);
		}

		/// <summary>
		/// Adds the specified border patterns.  Border patterns and colors are cycled through every second.
		/// </summary>
		/// <param name="patterns">The patterns, represented as 24-bit numbers - see README.</param>
		public void AddBorderPatterns(List<int> patterns) {
			foreach (int pattern in patterns)
				borderPatterns.Add(borderPatterns.Count, pattern & 0xFFFFFF);
		}

		/// <summary>
		/// Gets or sets the color of the blip.
		/// </summary>
		public Color BlipColor {
			get {
				return blipColors[Radar.Instance.GetCycle(blipColors.Count)];
			}
			set {
				blipColors.Clear();
				blipColors.Add(0, value);
			}
		}

		/// <summary>
		/// Adds an additional blip color.  Blip patterns and colors are cyceled through every second.
		/// </summary>
		/// <param name="color">Self-explanatory</param>
		public void AddBlipColor(Color color) {
			blipColors.Add(blipColors.Count, color);
		}

		/// <summary>
		/// Adds the specified blip colors.  Blip patterns and colors are cyceled through every second.
		/// </summary>
		/// <param name="colors">Self-explanatory</param>
		public void AddBlipColors(List<Color> colors) {
			foreach (Color color in colors)
				blipColors.Add(blipColors.Count, color);
		}

		/// <summary>
		/// Gets or sets the color of the border.
		/// </summary>
		public Color BorderColor {
			get {
				return borderColors[Radar.Instance.GetCycle(borderColors.Count)];
			}
			set {
				borderColors.Clear();
				borderColors.Add(0, value);
			}
		}

		/// <summary>
		/// Adds an additional border color.  Border patterns and colors are cyceled through every second.
		/// </summary>
		/// <param name="color">Self-explanatory</param>
		public void AddBorderColor(Color color) {
			borderColors.Add(borderColors.Count, color);
		}

		/// <summary>
		/// Adds the specified border colors.  Border patterns and colors are cyceled through every second.
		/// </summary>
		/// <param name="colors">Self-explanatory</param>
		public void AddBorderColors(List<Color> colors) {
			foreach (Color color in colors)
				borderColors.Add(borderColors.Count, color);
		}

		/// <summary>
		/// Gets or sets self-explanatory.
		/// </summary>
		public bool Enabled {
			get {
				return enabled;
			}
			set {
				enabled = value;
			}
		}

		/// <summary>
		/// Gets or sets whether or not objects of this RadarObjType should be displayed when they appear on a different vertical plane than the player.
		/// </summary>
		public bool Distant {
			get {
				return distant;
			}
			set {
				distant = value;
			}
		}

		#endregion

		/// <summary>
		/// Returns false when nothing is drawn, so it is not counted in Tick.
		/// </summary>
		internal bool Draw(Bitmap toDrawOn, int x, int y, bool dim) {
			// Colours are read before the enabled check, so this needs Radar.Instance even for
			// disabled types.
			Color fill = BlipColor;
			Color border = BorderColor;
			if (!enabled)
				return false;
			// A margin of 3 px keeps the whole border (offsets up to ±3) inside the 120 px bitmap.
			if (x < 3 || x >= 117 || y < 3 || y >= 117)
				return false;
			if (dim) {
				// The three-argument FromArgb makes the colour opaque, so a dimmed Transparent
				// colour becomes black.
				fill = Color.FromArgb(fill.R / 2, fill.G / 2, fill.B / 2);
				border = Color.FromArgb(border.R / 2, border.G / 2, border.B / 2);
			}
			int blipPattern = BlipPattern;
			int borderPattern = BorderPattern;
			for (int i = 0; i < 25; i++) {
				if ((blipPattern & (1 << i)) > 0)
					toDrawOn.SetPixel(x + blipX[i], y + blipY[i], fill);
			}
			for (int i = 0; i < 24; i++) {
				if ((borderPattern & (1 << i)) > 0)
					toDrawOn.SetPixel(x + borderX[i], y + borderY[i], border);
			}
			return true;
		}
	}

	/// <summary>
	/// A line drawn on the Radar between two points, using the appearance specified in its RadarLineType
	/// </summary>
	public class RadarLine {
		int startId;
		int endId;
		int startLandCell;
		int endLandCell;
		double startEW;
		double startNS;
		double startZ;
		double endEW;
		double endNS;
		double endZ;
		RadarLineType type;

		/// <summary>
		/// An Id of -1 marks a fixed point, whose coordinates are copied now. Any other Id is
		/// followed live through its physics object.
		/// </summary>
		internal RadarLine(RadarLineType type, RadarObject start, RadarObject end) {
			this.type = type;
			startId = start.Id;
			if (start.Id == -1) {
				startLandCell = start.Landcell;
				startEW = start.Coords.EW;
				startNS = start.Coords.NS;
				startZ = start.Coords.Z;
			}
			endId = end.Id;
			if (end.Id == -1) {
				endLandCell = end.Landcell;
				endEW = end.Coords.EW;
				endNS = end.Coords.NS;
				endZ = end.Coords.Z;
			}
		}

		internal RadarLine(RadarLineType type, WorldObject startObj, WorldObject endObj) {
			this.type = type;
			startId = startObj.Id;
			endId = endObj.Id;
		}

		internal RadarLine(RadarLineType type, int startLandCell, double startEW, double startNS, double startZ, int endLandCell, double endEW, double endNS, double endZ) {
			this.type = type;
			this.startEW = startEW;
			this.startNS = startNS;
			this.startZ = startZ;
			startId = -1;
			this.startLandCell = startLandCell;
			this.endEW = endEW;
			this.endNS = endNS;
			this.endZ = endZ;
			endId = -1;
			this.endLandCell = endLandCell;
		}

		/// <summary>
		/// Rereads the positions of both ends that follow objects, using the same offsets and
		/// formula as AddObjectAtCoordsOf.
		/// </summary>
		void UpdateCoords() {
			byte[] buffer = new byte[12];
			IntPtr pObj;
			if (startId != -1) {
				pObj = Radar.Instance.GetPhysicsObject(startId);
				IntPtr posPointer = new IntPtr(pObj.ToInt32() + 0x84);
				Marshal.Copy(posPointer, buffer, 0, 12);
				startEW = ((Marshal.ReadByte(pObj, 0x4f) * 8) + (BitConverter.ToSingle(buffer, 0) / 24.0f) - 1019.5) / 10.0;
				startNS = ((Marshal.ReadByte(pObj, 0x4e) * 8) + (BitConverter.ToSingle(buffer, 0x4) / 24.0f) - 1019.5) / 10.0;
				startZ = BitConverter.ToSingle(buffer, 0x8);
				startLandCell = Marshal.ReadInt32(pObj, 0x4c);
			}
			if (endId != -1) {
				pObj = Radar.Instance.GetPhysicsObject(endId);
				IntPtr posPointer = new IntPtr(pObj.ToInt32() + 0x84);
				Marshal.Copy(posPointer, buffer, 0, 12);
				endEW = ((Marshal.ReadByte(pObj, 0x4f) * 8) + (BitConverter.ToSingle(buffer, 0) / 24.0f) - 1019.5) / 10.0;
				endNS = ((Marshal.ReadByte(pObj, 0x4e) * 8) + (BitConverter.ToSingle(buffer, 0x4) / 24.0f) - 1019.5) / 10.0;
				endZ = BitConverter.ToSingle(buffer, 0x8);
				endLandCell = Marshal.ReadInt32(pObj, 0x4c);
			}
		}

		internal int StartId { get { return startId; } }

		internal int EndId { get { return endId; } }

		internal int StartLandCell {
			get {
				if (startId != -1)
					UpdateCoords();
				return startLandCell;
			}
		}

		internal int EndLandCell {
			get {
				if (endId != -1)
					UpdateCoords();
				return endLandCell;
			}
		}

		internal RadarCoords StartCoords {
			get {
				if (startId != -1)
					UpdateCoords();
				return new RadarCoords(startEW, startNS, startZ);
			}
		}

		internal RadarCoords EndCoords {
			get {
				if (endId != -1)
					UpdateCoords();
				return new RadarCoords(endEW, endNS, endZ);
			}
		}

		internal bool AtPlayerLevel {
			get {
				if (startId != -1 || endId != -1)
					UpdateCoords();
				// Both ends must be within 5 units of the player's Z.
				return Math.Abs(Radar.Instance.PlayerZ - startZ) < 5 && Math.Abs(Radar.Instance.PlayerZ - endZ) < 5;
			}
		}

		/// <summary>
		/// Gets or sets the type of this instance.
		/// </summary>
		public RadarLineType Type {
			get {
				return type;
			}
			set {
				type = value;
			}
		}

		internal bool Draw(Bitmap toDrawOn, double myew, double myns, double myz, double myheading, bool outdoors) {
			if (startId != -1 || endId != -1)
				UpdateCoords();
			double angle1, angle2, dist1, dist2, startX, startY, endX, endY, lineLength;
			angle1 = Math.Atan2(startEW - myew, startNS - myns) - myheading;
			angle2 = Math.Atan2(endEW - myew, endNS - myns) - myheading;
			// Distance is scaled to pixels at 160 per unit outdoors and 480 indoors.
			dist1 = Math.Sqrt((myew - startEW) * ((myew - startEW)) + ((myns - startNS) * (myns - startNS))) * (outdoors ? 160 : 480);
			dist2 = Math.Sqrt((myew - endEW) * ((myew - endEW)) + ((myns - endNS) * (myns - endNS))) * (outdoors ? 160 : 480);
			// The radar centre is pixel 60, with the top of the bitmap in the player's heading.
			startX = 60 + Math.Floor(Math.Sin(angle1) * dist1);
			startY = 60 - Math.Ceiling(Math.Cos(angle1) * dist1);
			endX = 60 + Math.Floor(Math.Sin(angle2) * dist2);
			endY = 60 - Math.Ceiling(Math.Cos(angle2) * dist2);
			lineLength = Math.Sqrt((endX - startX) * (endX - startX) + (endY - startY) * (endY - startY));
			// An end more than 50 px out is moved along the line onto the radius-50 circle, using
			// the sine rule on the triangle formed by the centre and both ends.
			if (dist1 > 50) {
				double subAngle = Math.Asin((dist1 * Math.Sin(angle1 - angle2)) / lineLength);
				angle1 = angle2 - (Math.Asin((dist2 * Math.Sin(subAngle)) / 50.0) - subAngle);
				dist1 = 50;
				startX = 60 + Math.Floor(Math.Sin(angle1) * dist1);
				startY = 60 - Math.Ceiling(Math.Cos(angle1) * dist1);
				lineLength = Math.Sqrt((endX - startX) * (endX - startX) + (endY - startY) * (endY - startY));
			}
			if (dist2 > 50) {
				// lineLength still holds the distance from the possibly clipped start, so the
				// start is clipped first.
				double subAngle = Math.Asin((dist2 * Math.Sin(angle2 - angle1)) / lineLength);
				angle2 = angle1 - (Math.Asin((dist1 * Math.Sin(subAngle)) / 50.0) - subAngle);
				dist2 = 50;
				endX = 60 + Math.Floor(Math.Sin(angle2) * dist2);
				endY = 60 - Math.Ceiling(Math.Cos(angle2) * dist2);
			}
			// Asin outside [-1, 1] and a zero-length line both give NaN; such a line is skipped
			// and not counted.
			if (double.IsNaN(startX) || double.IsNaN(startY) || double.IsNaN(endX) || double.IsNaN(endY)) {
				return false;
			}
			// The line is dimmed when either end is more than 5 units above or below the player.
			return type.Draw(toDrawOn, startX, startY, endX, endY, Math.Abs(myz - startZ) > 5 || Math.Abs(myz - endZ) > 5);
		}
	}
}
