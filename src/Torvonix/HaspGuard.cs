/*
 * Checks that a HASP protection key is present. The vendor code is turned into bytes once, and
 * CheckKey logs into the default feature when prognum is 0 or the numbered feature otherwise, logs
 * out, and throws unless login succeeded.
 */
using System;
using System.Text;
using System.Windows.Forms;

using Aladdin.HASP;

namespace MasterOpc.Torvonix
{
	public class HaspGuard
	{
		private static string vendorCode = "VENDOR_CODE_PLACEHOLDER";

		private static byte[] code = null;

		static HaspGuard()
		{
			code = System.Text.Encoding.Default.GetBytes(vendorCode);
		}

		public static bool CheckKey(int prognum)
		{
			// full address, read by feature id/index in default HASP/SRM program number 
			HaspFeature haspFeature = prognum == 0 ? HaspFeature.ProgNumDefault : HaspFeature.FromProgNum(prognum);
			haspFeature.SetOptions(FeatureOptions.NotRemote, FeatureOptions.Default);
			haspFeature.SetOptions(FeatureOptions.IgnoreTS, FeatureOptions.Default);
			Hasp hasp = new Hasp(haspFeature);
			HaspStatus status = hasp.Login(code);
			hasp.Logout();
			// The result is either true or an exception, never false, so callers treat the call as
			// an assertion.
			if (status != HaspStatus.StatusOk)
			{
				throw new Exception("Ошибка. Не найден ключ защиты.");
			}
			return true;
		}
	}
}
