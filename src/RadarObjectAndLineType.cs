using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Interop.Input;


namespace RadarService
{
    /// <summary>
    /// <para>Represents a static object (e.g. a portal) on the radar.</para>
    /// <para>If created with the version of the constructor that takes a WorldObject, the RadarObject will stay up-to-date as the object changes, otherwise it just remains static until it is re-drawn or deleted.</para>
    /// <para>Works just like RadarServer.Mob, but never dies and never moves.</para>
    /// </summary>
    public class RadarObject
    {
        private int id;
        private int landCell;
        private double ew, ns, z;
        private RadarObjType type;

        /// <summary>
        /// Only the id is stored here. Every accessor and Draw refresh the coordinates from the
        /// object before using them.
        /// </summary>
        internal RadarObject(RadarObjType type, WorldObject obj)
        {
            this.type = type;
            this.id = obj.Id;       // constructing from a worldobject means it should stay up to date
        }

        internal RadarObject(RadarObjType type, int landCell, double ew, double ns, double z)
        {
            this.type = type;
            this.ew = ew;
            this.ns = ns;
            this.z = z;
            // An id of -1 means the coordinates passed here are never refreshed.
            this.id = -1;		// it's not tied to any world object, so it doesn't have an up-to-date one
			this.landCell = landCell;
        }

        internal bool Draw(Bitmap toDrawOn, double myew, double myns, double myz, double myheading, bool outdoors)
        {
            // if it's not visible, don't bother work out where to draw it
            if ((type.BlipColor.A == 0 || type.BlipPattern == 0) && (type.BorderColor.A == 0 || type.BorderPattern == 0))
                return false;
			if (id != -1)
				UpdateCoords();

            // translate to send the player to coordinate 0, 0
            double xformedew = ew - myew;
            double xformedns = ns - myns;

            // create the angle representing the bearing
            double angle = Math.Atan2(xformedew, xformedns) - myheading;

            // calculate the distance
            double distance = Math.Sqrt( (myew-ew)*(myew-ew) + (myns-ns)*(myns-ns) );

			// scale the distance to radar pixels - outdoors its less, since they were below 1000
			distance = distance * (outdoors ? 160 : 480);

            // The radar radius is 50 pixels around centre (60, 60). Outdoors, 0.5 units away
            // becomes 80 pixels: a Distant type is pinned to the rim, any other type is not drawn.
            if (distance > 50)
            {
                if (type.Distant)
                    distance = 50;       // scale back to fit within the radar area
                else
                    return false;
            }

            // calc the coords
            int x = 60 + (int)Math.Floor(Math.Sin(angle) * distance);
            // Screen y grows downward, so the cosine is subtracted to keep north at the top.
            int y = 60 - (int)Math.Ceiling(Math.Cos(angle) * distance);

            // The blip is dimmed when the height differs by more than 5, the same threshold
            // AtPlayerLevel uses.
            return type.Draw(toDrawOn, x, y, (Math.Abs(myz - z) > 5));
        }

        /// <summary>
        /// Returns a struct containing the object's EW, NS, and Z coordinates.
        /// </summary>
        internal RadarCoords Coords
        {
            get
            {
                if (id != -1)
                    UpdateCoords();

                return new RadarCoords(ew, ns, z);
            }
        }

        internal int Id { get { return id; } }

		internal int Landcell
		{
			get
			{
				if (id != -1)
					UpdateCoords();
				return landCell;
            }
        }

        internal bool AtPlayerLevel
        {
            get
            {
                if (id != -1)
                    UpdateCoords();
                // The 5-unit window matches the dim threshold in Draw.
                return (Math.Abs(Radar.Instance.PlayerZ - z) < 5);

            }
        }

        public RadarObjType Type
        {
            get { return type; }
            set { type = value; }
        }

        private void UpdateCoords()
        {
            byte[] buffer = new byte[12];

            IntPtr pObj = Radar.Instance.GetPhysicsObject(id);

            IntPtr posPointer = new IntPtr(pObj.ToInt32() + 132);
            Marshal.Copy(posPointer, buffer, 0, 12);

            ew = (Marshal.ReadByte(pObj, 79) * 8 + BitConverter.ToSingle(buffer, 0) / 24f - 1019.5) / 10.0;		// x-axis
            ns = (Marshal.ReadByte(pObj, 78) * 8 + BitConverter.ToSingle(buffer, 4) / 24f - 1019.5) / 10.0;		// y-axis
            z = BitConverter.ToSingle(buffer, 8);

			// keep the cached landcell up to date
			landCell = Marshal.ReadInt32(pObj, 76);
        }
    }

    /// <summary>
    /// A struct that houses the EW, NS and Z coordinates in I2P format.
    /// </summary>
    internal struct RadarCoords
    {
        internal double EW, NS, Z;

        internal RadarCoords(double ew, double ns, double z)
        {
            EW = ew;
            NS = ns;
            Z = z;
        }
    }

    /// <summary>
    /// <para>Represents a radar line's "type".</para>
    /// <para>This will obviously have to be revamped as the knowledge of exactly how Turbine's Landscape Drawing SDK™ works increases.</para>
    /// </summary>
    public class RadarLineType
    {
        private SortedList<int, Color> colors;
        private string name;
        private string plugin;
        private bool enabled;


        internal RadarLineType(string name, string plugin, Color color)
        {
            this.name = name;
            this.plugin = plugin;
            colors = new SortedList<int, Color>();
            colors.Add(0, color);
            enabled = true;
        }

        public string Plugin { get { return plugin; } }

        public string Name { get { return name; } }

        public Color Color
        {
            get
            {
                // Keys stay 0..Count-1 because every add uses the current Count as its key, so the
                // cycle value indexes straight into the list.
                return colors[Radar.Instance.GetCycle(colors.Count)];
            }
            set
            {
                // Setting a colour drops every cycling colour and leaves a single entry at key 0.
                colors.Clear();
                colors.Add(0, value);
            }
        }

        public void AddColor(Color toAdd)
        {
            // Using Count as the key keeps the keys contiguous, which the Color getter relies on.
            colors.Add(colors.Count, toAdd);
        }

        public void AddColors(List<Color> colors)
        {
            foreach (Color color in colors)
            {
                this.colors.Add(this.colors.Count, color);
            }
        }

        public void AddColors(params Color[] colors)
        {
            foreach (Color color in colors)
            {
                this.colors.Add(this.colors.Count, color);
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        internal bool Draw(Bitmap toDrawOn, double startX, double startY, double endX, double endY, bool dim)
        {
            if (!enabled)
                return false;

            // A line with any endpoint outside 3..116 is skipped entirely rather than clipped to
            // the radar.
            if (startX < 3 || startX >= 117 ||
                   endX < 3 ||   endX >= 117 ||
                startY < 3 || startY >= 117 ||
                  endY < 3 || endY >= 117   )
                return false;

            Color drawColor = Color;

            if (dim)
                drawColor = Color.FromArgb(drawColor.R / 2, drawColor.G / 2, drawColor.B / 2);

            using (Graphics g = Graphics.FromImage(toDrawOn))
            using (Pen pen = new Pen(drawColor))
                g.DrawLine(pen, (float)startX, (float)startY, (float)endX, (float)endY);

            return true;
        }
    }

    /// <summary>
    /// Delegate for the LandcellChanged event.
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public delegate void LandcellChangedEventHandler(object source, LandcellChangedEventArgs e);
}
