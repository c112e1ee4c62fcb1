// Stand-in for Decal's adapter: only what the radar calls, plus what the stand-in host (Game)
// needs to drive it. Not Decal itself; see the README.
using System;
using System.Drawing;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace Decal.Adapter {
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class FriendlyNameAttribute : Attribute {
		public FriendlyNameAttribute(string name) {
		}
	}

	/// <summary>
	/// A plug-in as the host loads it: Game starts and stops it and raises its events.
	/// </summary>
	public abstract class PluginBase {
		protected CoreManager Core => CoreManager.Current;
		protected PluginHost Host => Game.Host;

		protected event EventHandler<RegionChange3DEventArgs> RegionChange3D;
		protected event EventHandler GraphicsReset;

		protected abstract void Startup();
		protected abstract void Shutdown();

		internal void Start() {
			Startup();
		}

		internal void Stop() {
			Shutdown();
		}

		internal void RaiseRegionChange3D(Rectangle rect) {
			if (RegionChange3D != null)
				RegionChange3D(this, new RegionChange3DEventArgs(rect));
		}

		internal void RaiseGraphicsReset() {
			if (GraphicsReset != null)
				GraphicsReset(this, EventArgs.Empty);
		}
	}

	public class CoreManager {
		FileService fileService = new FileService();

		public static CoreManager Current { get; } = new CoreManager();
		public CharacterFilter CharacterFilter { get; } = new CharacterFilter();
		public WorldFilter WorldFilter { get; } = new WorldFilter();

		/// <summary>
		/// Hands back the one filter of the asked type; the only filter here is the FileService.
		/// </summary>
		public T Filter<T>() where T : class {
			return fileService as T;
		}
	}

	public class CharacterFilter {
		public event EventHandler LoginComplete;
		public event EventHandler<ChangePortalModeEventArgs> ChangePortalMode;

		/// <summary>
		/// The character's option bits, as the game sets them.
		/// </summary>
		public int CharacterOptions { get; set; }

		internal void RaiseLoginComplete() {
			if (LoginComplete != null)
				LoginComplete(this, EventArgs.Empty);
		}

		internal void RaiseChangePortalMode() {
			if (ChangePortalMode != null)
				ChangePortalMode(this, new ChangePortalModeEventArgs());
		}
	}

	public class WorldFilter {
		public event EventHandler<ReleaseObjectEventArgs> ReleaseObject;

		internal void RaiseReleaseObject(WorldObject released) {
			if (ReleaseObject != null)
				ReleaseObject(this, new ReleaseObjectEventArgs(released));
		}
	}

	public class ChangePortalModeEventArgs : EventArgs {
	}

	public class ReleaseObjectEventArgs : EventArgs {
		internal ReleaseObjectEventArgs(WorldObject released) {
			Released = released;
		}

		public WorldObject Released { get; }
	}

	public class RegionChange3DEventArgs : EventArgs {
		internal RegionChange3DEventArgs(Rectangle rect) {
			Rect = rect;
		}

		public Rectangle Rect { get; }
	}
}
