using System;
using System.Globalization;
using System.Windows.Forms;
using Melvator.DrasaVio.DataStore;

namespace DrasaVioManagementUI
{
    /// <summary>
    /// One key as a row of the key list: the username as its text, then a sub-item per column of
    /// DrasaVioColumns (Domain, Key ID, Type, OTP Counter, Last Modified, Last Used, Created). Last
    /// Used is the time of the last accepted OTP and Created the serial number, the field that
    /// column sorts by; times are local and blank when never set. A key that is gone (null) shows
    /// as an empty row.
    /// </summary>
    public class DrasaVioKeyListViewItem : ListViewItem
    {
        // Indexes into the form's image lists.
        private const int YubiKeyImage = 0;
        private const int OathImage = 9;
        private const int OktaImage = 10;

        public DrasaVioKeyListViewItem(DrasaVioKey key)
        {
            Data = key ?? new DrasaVioKey();
            Text = Data.Username ?? "";
            SubItems.AddRange(new[]
            {
                Data.Domain ?? "",
                KeyID ?? "",
                KeyType,
                Convert.ToString(Data.OtpCounter, CultureInfo.CurrentCulture),
                LocalTime(Data.LastModified),
                LocalTime(Data.CounterUpdateTimestamp),
                Convert.ToString(Data.SerialNumber, CultureInfo.CurrentCulture),
            });
            switch (Data.TokenType)
            {
                case DrasaVioKey.TokenTypes.Oath:
                case DrasaVioKey.TokenTypes.RecoveryOath:
                case DrasaVioKey.TokenTypes.GLOBAL_OATH_TOTP:
                case DrasaVioKey.TokenTypes.GLOBAL_OATH_HOTP:
                    ImageIndex = OathImage;
                    break;
                case DrasaVioKey.TokenTypes.Okta:
                    ImageIndex = OktaImage;
                    break;
                default:
                    ImageIndex = YubiKeyImage;
                    break;
            }
        }

        public DrasaVioKey Data { get; private set; }

        public string KeyID
        {
            get { return Data.PublicId; }
        }

        public string KeyType
        {
            get
            {
                switch (Data.TokenType)
                {
                    case null:
                    case DrasaVioKey.TokenTypes.Local:
                        return "YubiKey";
                    case DrasaVioKey.TokenTypes.Oath:
                        return "OATH";
                    case DrasaVioKey.TokenTypes.RecoveryOath:
                        return "Recovery OATH";
                    case DrasaVioKey.TokenTypes.GLOBAL_OATH_TOTP:
                        return "Global offline OATH";
                    case DrasaVioKey.TokenTypes.GLOBAL_OATH_HOTP:
                        return "Offline OATH";
                    case DrasaVioKey.TokenTypes.Okta:
                        return "Okta";
                    default:
                        return Data.TokenType.ToString();
                }
            }
        }

        /// <summary>
        /// Integrated keys are those of version 1 integrated accounts (a password hash in the
        /// store's hashes, as the partition installer checks); no key record marks one, so no
        /// row shows as integrated.
        /// </summary>
        public bool IsIntegrated
        {
            get { return false; }
        }

        private static string LocalTime(DateTime time)
        {
            return time == DateTime.MinValue ? "" : time.ToLocalTime().ToString(CultureInfo.CurrentCulture);
        }
    }
}
