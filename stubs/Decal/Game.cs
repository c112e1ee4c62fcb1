// Stand-in for the game client and Decal's loop: the host's part that the example and the tests
// drive. It holds the player, the window, the world's objects and cell records, loads plug-ins
// and raises Decal's events. Not the game; see the README.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Decal.Adapter.Wrappers;
using Decal.Interop.Input;

namespace Decal.Adapter {
	public static class Game {
		static List<PluginBase> plugins = new List<PluginBase>();
		static IntPtr arena;
		static int used;

		[DllImport("libc")]
		static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

		[DllImport("user32.dll")]
		static extern int MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

		public static PluginHost Host { get; } = new PluginHost();

		public static void Load(PluginBase plugin) {
			plugins.Add(plugin);
			plugin.Start();
		}

		public static void Unload(PluginBase plugin) {
			plugin.Stop();
			plugins.Remove(plugin);
		}

		/// <summary>
		/// One pass of the game's message loop: each running timer times out once.
		/// </summary>
		public static void Loop() {
			TimerClass.FireRunning();
		}

		public static void SetClientSize(int width, int height) {
			MoveWindow(Host.Decal.Hwnd, 0, 0, width, height, false);
		}

		public static void SetRegion3D(Rectangle region) {
			Host.Actions.Region3D = region;
			foreach (PluginBase plugin in plugins)
				plugin.RaiseRegionChange3D(region);
		}

		public static void SetCellFile(int cell, byte[] record) {
			CoreManager.Current.Filter<Filters.FileService>().cellFiles[cell] = record;
		}

		public static void RaiseLoginComplete() {
			CoreManager.Current.CharacterFilter.RaiseLoginComplete();
		}

		public static void RaiseChangePortalMode() {
			CoreManager.Current.CharacterFilter.RaiseChangePortalMode();
		}

		public static void RaiseGraphicsReset() {
			foreach (PluginBase plugin in plugins)
				plugin.RaiseGraphicsReset();
		}

		public static WorldObject CreateObject(int id, int landcell, float x, float y, float z) {
			Host.Actions.physicsObjects[id] = NewPhysicsObject();
			WorldObject obj = new WorldObject(id);
			MoveObject(obj, landcell, x, y, z);
			return obj;
		}

		/// <summary>
		/// Writes the object's physics block as the game lays it out: Int32 landcell at 0x4C (its
		/// bytes 0x4E and 0x4F are the landblock's Y and X), floats X, Y, Z at 0x84.
		/// </summary>
		public static void MoveObject(WorldObject obj, int landcell, float x, float y, float z) {
			IntPtr block = Host.Actions.PhysicsObject(obj.Id);
			Marshal.WriteInt32(block, 0x4C, landcell);
			Marshal.Copy(new float[] { x, y, z }, 0, block + 0x84, 3);
		}

		public static void ReleaseObject(WorldObject obj) {
			Host.Actions.physicsObjects.Remove(obj.Id);
			CoreManager.Current.WorldFilter.RaiseReleaseObject(obj);
		}

		/// <summary>
		/// Physics blocks of 0x100 bytes from one arena below 2 GB, since plug-ins read them
		/// through 32-bit addresses as on the game's client.
		/// </summary>
		static IntPtr NewPhysicsObject() {
			if (arena == IntPtr.Zero) {
				// PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, at a low address hint.
				IntPtr block = mmap(new IntPtr(0x10000000), new UIntPtr(0x100000), 3, 0x22, -1, IntPtr.Zero);
				if (block.ToInt64() <= 0 || block.ToInt64() >= 0x80000000L)
					throw new InvalidOperationException("No memory below 2 GB for physics objects");
				arena = block;
			}
			used += 0x100;
			return arena + (used - 0x100);
		}
	}
}
