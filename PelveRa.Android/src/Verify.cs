/*
 * Checks an in-app purchase by rebuilding a key from three stored parts, then testing the
 * purchase's signed data and signature against that key with the billing plugin's security helper.
 */
using System.Threading.Tasks;
using InAppBillingSecurity = Plugin.InAppBilling.InAppBillingImplementation.InAppBillingSecurity;

namespace PelveRa
{
	public class Verify : Plugin.InAppBilling.IInAppBillingVerifyPurchase
    {
		private const string key1 = "LHHCHk@OCfjpijhF8v1C@PDG@@NB@P9@LHHCBfJB@PD@hHvc6wEnFSqPv50m1mpMNnGfKTsqIbgDW2GMos2SYI2uEgn3h0iUcL1y6SKNBYJFO0twdNp0KMkW@N3l@IWFgG{b*MyGovH488uPhotY79.";
		private const string key2 = "dN4:{cxjvx0NhNED)0L@GcCfHdCkDZsVeC)4LAQCWhD5qKpR[dfAjXu0;L5XiNtifcHDnuCq-[ufPChCk5FTolwU[QE;Rzfl-0GgH[DNhq@Q3WzaWzXQ7WFtPfkWlJfihv4Mnq{jCsPJ;g-";
		private const string key3 = "VbdFu[6O:uyB6MRdMWrnJ65R1lvSgMWh,uUBHW{N1{Nwy31A1EQ3fLQZ:fm2FY1:f`ioHvZAJZk[Gw:dL`d1j[4twSptJGBRBA";

        public Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null)
        {
            // Each part is transformed with its own number, and the results are joined in the
            // order 1, 2, 3.
            var k1 = InAppBillingSecurity.TransformString(key1, 1);
            var k2 = InAppBillingSecurity.TransformString(key2, 2);
            var k3 = InAppBillingSecurity.TransformString(key3, 3);
            // The check runs synchronously, and Task.FromResult only wraps its answer for the
            // interface.
            return Task.FromResult(InAppBillingSecurity.VerifyPurchase(k1 + k2 + k3, signedData, signature));
        }
    }
}
