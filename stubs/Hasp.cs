// Stand-in for the licence key library (Aladdin.HASP). There is no key on this machine:
// Login always answers a status other than StatusOk, so every licence check refuses.
namespace Aladdin.HASP
{
	public enum HaspStatus { StatusOk = 0, HaspNotFound = 7 }

	public enum FeatureOptions { Default = 0, NotRemote = 1, IgnoreTS = 2 }

	public class HaspFeature
	{
		public static HaspFeature ProgNumDefault { get { return new HaspFeature(); } }

		public static HaspFeature FromProgNum(int progNum) { return new HaspFeature(); }

		public void SetOptions(FeatureOptions add, FeatureOptions remove) { }
	}

	public class Hasp
	{
		public Hasp(HaspFeature feature) { }

		public HaspStatus Login(byte[] vendorCode) { return HaspStatus.HaspNotFound; }

		public HaspStatus Logout() { return HaspStatus.StatusOk; }
	}
}
