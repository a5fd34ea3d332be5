/*
 * Validates a serial key by decrypting it with DES and splitting it into nine colon-separated
 * fields. The fields are checked in turn: reseller id, dates, product ids, quantity and version,
 * then a truncated MD5 checksum over the other fields. Each parsed field is stored in a static,
 * and CheckCheckSum reads those statics, so it gives a meaningful result only after IsValid has
 * filled them in the same call. Any parse error or failed check makes IsValid return false. As a
 * side effect, IsValid resets CurrentConfiguration.HasUnlimitedLicense and MaxReleaseDate and
 * updates them for keys that reach the final check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Windows;
using System.Reflection;

using MSIGeneratorWPF;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.Utils;
using ZetaLongPaths;

namespace MSIGeneratorWPF.Licensing
{
    public static class KeyValidator
    {
        /// <summary>
        /// Used as both the DES key and the initialization vector in DESDecrypt.
        /// </summary>
        private static readonly byte[] GenKey;
        /// <summary>
        /// A key must name at least one product in ValidProductIDs and a reseller in
        /// ValidResellerIDs.
        /// </summary>
        private static readonly List<uint> ValidProductIDs;
        private static readonly List<uint> ValidResellerIDs;
        /// <summary>
        /// IsValid stores each parsed field here so that CheckCheckSum can rebuild the string the
        /// checksum covers.
        /// </summary>
        static uint resellerId;
        static uint purchaseId;
        static string purchaseDate;
        static string subscriptionDate;
        static int subscriptionDays;
        static int daysLeft;
        static List<uint> productIds;
        static uint quantity;
        static string regName;
        static string version;

        static KeyValidator()
        {
            GenKey = System.Text.Encoding.ASCII.GetBytes("CHANGEME");
            ValidProductIDs = new List<uint>();
            ValidResellerIDs = new List<uint>();
            ValidProductIDs.Add(1);
            ValidResellerIDs.Add(0);
            ValidResellerIDs.Add(1);
        }

        public static bool IsKeyValid
        {
            get
            {
                return IsValid(GeneralConfiguration.SerialKey);
            }
        }

		public static bool IsValid(string key)
		{
			// Reset first, so keys rejected before the unlimited check leave the regular defaults
			// in place.
			CurrentConfiguration.HasUnlimitedLicense = false;
			CurrentConfiguration.MaxReleaseDate = DateTime.Now;
			if (string.IsNullOrEmpty(key))
			{
				return false;
			}
			// DESDecrypt returns an empty string on failure, which splits into one part and fails
			// the nine-field test.
			string dec = DESDecrypt(key);
			// ReSharper disable LocalizableElement
			string[] parts = dec.Split(":".ToCharArray());
			// ReSharper restore LocalizableElement

			if (parts.Length == 9)
			{
				try
				{
					resellerId = uint.Parse(parts[0]);

					if (!ChekcResellerId(resellerId))
					{
						return false;
					}

					purchaseId = uint.Parse(parts[1]);

					// CheckDate limits the purchase date to a fixed window, and CheckPurchaseDate
					// rejects purchases later than GeneralConfiguration.DateForLicensing.
					if (!CheckDate(parts[2]))
					{
						return false;
					}

					if (!CheckPurchaseDate(parts[2]))
					{
						return false;
					}

					purchaseDate = parts[2];
					subscriptionDate = parts[3];

					if (!string.IsNullOrEmpty(subscriptionDate))
					{
						// A subscription date outside the CheckDate window is not compared here
						// but is still used for the day counts below.
						if (CheckDate(subscriptionDate))  // check that this date making sense
						{
							var purchaseDateTime = DateTimeHelper.getInFixedFormat(purchaseDate);
							var subscriptionDateTime = DateTimeHelper.getInFixedFormat(subscriptionDate);
							TimeSpan tsBetweenPurchaseAndExpire = subscriptionDateTime - purchaseDateTime;
							if (tsBetweenPurchaseAndExpire.Ticks < 0) // check is purchase date < of expirationDate
							{
								return false;
							}
						}
					}


					// An empty subscription field marks an unlimited key: int.MaxValue in
					// subscriptionDays and daysLeft is the marker AdvancedCheckForUnlimitedLicense
					// tests.
					if (string.IsNullOrEmpty(subscriptionDate))
					{
						subscriptionDays = int.MaxValue;
					}
					else
					{
						var purchaseDateTime = DateTimeHelper.getInFixedFormat(purchaseDate);
						var subscriptionDateTime = DateTimeHelper.getInFixedFormat(subscriptionDate);
						subscriptionDays = (subscriptionDateTime - purchaseDateTime).Days;
					}

					if (subscriptionDays == int.MaxValue)
					{
						daysLeft = int.MaxValue;
					}
					else
					{
						var subscriptionDateTime = DateTimeHelper.getInFixedFormat(subscriptionDate);
						var timeLeft = subscriptionDateTime - GeneralConfiguration.DateForLicensing;
						// The +1 counts the expiry day itself, and TimeSpan.Days truncates toward
						// zero. Expiry 10 days after DateForLicensing gives 11. Expiry a few hours
						// earlier gives Days 0 and daysLeft 1. Expiry one full day earlier gives
						// -1 and then 0, which is rejected.
						daysLeft = timeLeft.Days + 1;
					}

					if (daysLeft <= 0)
					{
                        return false;
					}

					productIds = ParseProductIds(parts[4]);

					if (!CheckProductId(productIds))
					{
						return false;
					}

					quantity = uint.Parse(parts[5]);

					if (!CheckQuantity(quantity))
					{
						return false;
					}

					regName = parts[6];

					version = parts[7];

					if (!CheckVersion(version))
					{
						return false;
					}

					// The checksum is checked after every other field is parsed because
					// CheckCheckSum reads them from the statics.
					string sum = parts[8];

					if (!CheckCheckSum(sum))
					{
						return false;
					}

					// Runs last and sets the CurrentConfiguration values that match the key type.
					if (!AdvancedCheckForUnlimitedLicense(daysLeft, purchaseDate))
					{
						return false;
					}

					return true;
				}
				catch
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Splits on commas and parses each part, so "1,3" gives [1, 3]. An empty or non-numeric
		/// part makes uint.Parse throw, and IsValid's catch turns that into an invalid key.
		/// </summary>
		public static List<uint> ParseProductIds (string idList)
		{
			List<uint> ids = new List<uint>();
			string [] idParts = idList.Split(new char[] { ',' });

			foreach (string idPart in idParts)
			{
				ids.Add(uint.Parse(idPart));
			}

			return ids;
		}

        /// <summary>
        /// Метод для дешифрации строки.
        /// </summary>
        /// <param name="cryptedString">Зашифрованная строка.</param>
        /// <returns>Исходная строка.</returns>
        public static string DESDecrypt(string cryptedString)
        {
            // Bad Base64, a wrong key or bad padding all end in the catch, so callers get an empty
            // string instead of an exception.
            try
            {
                using (DESCryptoServiceProvider dcsp = new DESCryptoServiceProvider())
                using (MemoryStream ms =
                    new MemoryStream(Convert.FromBase64String(cryptedString)))
                using (CryptoStream cs = new CryptoStream(
                    ms, dcsp.CreateDecryptor(GenKey, GenKey), CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

		#region Block

		/// <summary>
		/// advanced verification procedure for "unlimited" license,
		/// used to protect license against clock substitution
		/// </summary>
		/// <param name="daysLeft"></param>
		/// <param name="purchaseDate"></param>
		/// <returns></returns>
		static bool AdvancedCheckForUnlimitedLicense(int daysLeft, string purchaseDate)
		{
			try
			{
				//****Purchase date check****
				//performed above

				//****Unlimited license condition****
				if (daysLeft == int.MaxValue)
				{
					//for an unlimited license
					//check that the operating date is not greater than the date of purchase  + the max val. period
					//thus we check out the collision on the clock behind the scenes when the license is unlimited
					CurrentConfiguration.HasUnlimitedLicense = true;
					// For an unlimited key, the release ceiling is the purchase date plus 365
					// days, and a BuildTimeDate past it rejects the key. HasUnlimitedLicense is
					// already true when that happens.
					DateTime maxDate = DateTimeHelper.getInFixedFormat(purchaseDate);
					CurrentConfiguration.MaxReleaseDate = maxDate.AddDays(365);
					if(GeneralConfiguration.BuildTimeDate > DateTimeHelper.getInFixedFormat(purchaseDate).AddDays(365))
					{
                        return false;
					}
				}
				//** regular license
				else
				{
					// Regular keys get the same defaults IsValid set at its start.
					CurrentConfiguration.HasUnlimitedLicense = false;
					CurrentConfiguration.MaxReleaseDate = DateTime.Now;
				}
			}
			catch
			{
				return false;
			}

			return true;
		}

		#endregion

		private static bool CheckPurchaseDate(string date)
		{
			DateTime purchaseDate = DateTimeHelper.getInFixedFormat(date);
			DateTime dateForLicensing = GeneralConfiguration.DateForLicensing;
			// Equal dates pass; only a purchase strictly after DateForLicensing is rejected.
			if (purchaseDate > dateForLicensing)
			{
				return false;
			}
			return true;
		}

		private static bool CheckVersion(string versionStr)
		{
			// An empty version field accepts any assembly version.
			if (string.IsNullOrEmpty(versionStr))
			{
				return true;
			}
			// ReSharper disable LocalizableElement
			string[] parts = versionStr.Split(new char[] { '.' });
			// ReSharper restore LocalizableElement

			if (parts.Length > 3)
			{
				return false;
			}

			// The parts are compared against the executing assembly's Major, Minor and Build. A
			// non-numeric part throws, and IsValid's catch turns that into an invalid key.
			Version s = Assembly.GetExecutingAssembly().GetName().Version;
			int major = s.Major;
			int minor = s.Minor;
			int build = s.Build;

			bool ret = true;

			if (parts.Length >= 1)
			{
				int majorV = int.Parse(parts[0]);
				ret = (majorV == major);
			}
			if (parts.Length >= 2)
			{
				int minorV = int.Parse(parts[1]);
				ret = (minorV == minor);
			}
			if (parts.Length == 3)
			{
				int buildV = int.Parse(parts[2]);
				ret = (buildV == build);
			}

			return ret;
		}

		private static bool ChekcResellerId(uint id)
		{
			return ValidResellerIDs.Any(item => item == id);
		}

		private static bool CheckDate(string date)
		{
			// Both bounds are exclusive, so a date equal to either one is rejected, as is a string
			// that getInFixedFormat cannot parse.
			var from = new DateTime(2011, 06, 01);
			var to = new DateTime(2025, 01, 01);
			try
			{
				var parsedDate = DateTimeHelper.getInFixedFormat(date);
				if (parsedDate > from && parsedDate < to)
				{
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		private static bool CheckProductId(IEnumerable<uint> ids)
		{
			// One id in common with ValidProductIDs is enough; extra unknown ids do not reject the
			// key.
			var inter = ValidProductIDs.Intersect(ids).ToList();
			return inter.Count > 0;
		}

		private static bool CheckQuantity(uint num)
		{
			// Quantity must be from 1 to 100 inclusive, so 0 and 101 are both rejected.
			if (num > 0 && num <= 100)
			{
				return true;
			}
			return false;
		}

		private static bool CheckCheckSum(string sum)
		{
			// Rebuilds the colon-joined fields from the parsed values. Numbers are re-serialized,
			// so a product list "01,3" becomes "1,3" and the checksum must match that form.
			string str = resellerId + ":" + purchaseId + ":" +
				purchaseDate + ":" + subscriptionDate + ":" +
				GenerateProductIdList(productIds) + ":" + quantity + ":" +
				regName + ":" + version;

			// Only the first five lowercase hex characters of the digest are compared, using a
			// case-sensitive match.
			string hash = GetMd5Hash(str).Substring(0, 5);

			if (sum.Equals(hash))
			{
				return true;
			}
			return false;
		}

		private static string GenerateProductIdList(List<uint> ids)
		{
			string res = string.Empty;
			for (int i = 0; i < ids.Count; i++)
			{
				// A comma goes only between items, so [1, 3] gives "1,3".
				res += (i != 0 ? "," : string.Empty) + ids[i];
			}
			return res;
		}

		private static string GetMd5Hash(string input)
		{
			// Create a new instance of the MD5 object.
			MD5 md5Hasher = MD5.Create();

			// Convert the input string to a byte array and compute the hash.
			byte[] data = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));

			// Create a new Stringbuilder to collect the bytes
			// and create a string.
			StringBuilder sBuilder = new StringBuilder();

			// Loop through each byte of the hashed data
			// and format each one as a hexadecimal string.
			for (int i = 0; i < data.Length; i++)
			{
				// "x2" writes two lowercase hex digits per byte, giving 32 characters for MD5's
				// 16-byte digest.
				sBuilder.Append(data[i].ToString("x2"));
			}

			// Return the hexadecimal string.
			return sBuilder.ToString();
		}
	}
}
