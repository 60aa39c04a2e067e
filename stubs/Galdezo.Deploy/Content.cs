// Stand-in for the maker's deployment library (Galdezo.Deploy): the content files of packages,
// and the kinds and states of packages and their action sets.

namespace Galdezo.Deploy
{
	public class Content
	{
		public long contentId;
		public string name;
		public string filename;
		public string hash;
		public long size = -1;
		public bool onDemand;
	}

	public enum ContentType
	{
		ACTION,
		FILE
	}

	public enum PackageType
	{
		Application,
		Deployment
	}

	public enum PackageStage
	{
		Production,
		Test,
		Development
	}

	public enum ActionSetType
	{
		DISTRIBUTE,
		INSTALL,
		LAUNCH,
		UNINSTALL
	}

	/// <summary>How often an action set runs: every time (its state is not kept), once for the device, once for each user.</summary>
	public enum ActionSetFrequency
	{
		NEVER,
		DEVICE,
		USER
	}
}
