/*
 * Password prompt owned by a main window that is expected to be disabled while it shows. OK
 * accepts input whose lowercase hex MD5 equals the stored hash, or input equal to a backup
 * password derived from the MAC address string. On success it re-enables the owner, clears the
 * owner's no-password choice, calls init and closes. Cancel records the no-password choice, calls
 * init and re-enables the owner. Closing the dialog while the owner is still disabled also closes
 * the owner.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Service
{
    public partial class SimplePasswordDialog : Window
    {
        private String mPassword;
        private String mMacAddress;
        private Window mOwner;

        public SimplePasswordDialog(String password, String macAddr, Window owner)
        {
            mOwner = owner;
            this.Owner = mOwner;
            mPassword = password;
            mMacAddress = macAddr;
            InitializeComponent();
            passwordboxPassword.Focus();
        }

        private void SimplePasswordDialog_Closed(object sender, EventArgs e)
        {
            try
            {
                // OK and Cancel re-enable the owner before calling Close, so only other ways of
                // closing reach this branch and shut the owner down.
                if (!mOwner.IsEnabled)
                {
                    mOwner.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private void Button_ClickOK(object sender, RoutedEventArgs e)
        {
            String passwd = passwordboxPassword.Password;

            // Ordinary case-sensitive comparison, so mPassword must be stored as the 32 lowercase
            // hex digits that getMd5Sum produces.
            if (getMd5Sum(passwd).Equals(mPassword))
            {
                mOwner.IsEnabled = true;
                ((ServiceWpf.MainWindow)mOwner).resetNoPasswordChoice();
                ((ServiceWpf.MainWindow)mOwner).init();
                Close();
            }
            else
            {
                String password = getBackupPassword(mMacAddress);
                // An empty backup password means the MAC string did not split into six parts; the
                // check keeps empty input from matching it.
                if (!password.Equals("") && password.Equals(passwd))
                {
                    mOwner.IsEnabled = true;
                    ((ServiceWpf.MainWindow)mOwner).resetNoPasswordChoice();
                    ((ServiceWpf.MainWindow)mOwner).init();
                    Close();
                }
                else
                {
                    // The box is cleared and a message shown; PasswordChangedHandler erases the
                    // message once the user types again.
                    passwordboxPassword.Password = "";
                    labelInvalidPassword.Content = "Invalid password, please retry.";
                }
            }
        }

        private void Button_ClickCancel(object sender, RoutedEventArgs e)
        {
            ((ServiceWpf.MainWindow)mOwner).setNoPasswordChoice();
            ((ServiceWpf.MainWindow)mOwner).init();
            mOwner.IsEnabled = true;
            Close();
        }

        /// <summary>
        /// Splits on ':' and requires exactly six hex fields. The first field is ignored, fields
        /// one to five are XORed with fixed constants and summed, the sum is multiplied by 7 and,
        /// if still under 1000, by 9 more, and the result is returned as a decimal string.
        /// </summary>
        private String getBackupPassword(String macAddr)
        {
            String[] macaddrs = macAddr.Split(new Char[] { ':' });
            const int size = 6;
            if (macaddrs.Length == size)
            {
                Int32[] digits = new Int32[size];
                for (Int32 i = 0; i < size; i++)
                {
                    digits[i] = Convert.ToInt32(macaddrs[i], 16);
                }
                digits[1] ^= 0xAA;
                digits[2] ^= 0x4D;
                digits[3] ^= 0x62;
                digits[4] ^= 0x7D;
                digits[5] ^= 0x7E;

                Int32 sum = 0;
                for (Int32 i = 1; i < size; i++)
                {
                    sum += digits[i];
                }
                sum *= 7;
                if (sum < 1000)
                    sum *= 9;
                String ret = Convert.ToString(sum, 10);
                return ret;
            }
            return "";
        }

        private void PasswordChangedHandler(object sender, RoutedEventArgs args)
        {
            labelInvalidPassword.Content = "";
        }

        /// <summary>
        /// UTF-8 bytes of the input are hashed with MD5, then BitConverter's hyphenated hex is
        /// stripped of hyphens and lowercased, turning the 16-byte digest into 32 hex characters.
        /// </summary>
        public static String getMd5Sum(String pass)
        {
            // encode text as a byte array
            byte[] bytes = new UTF8Encoding().GetBytes(pass);

            // calculate checksum and format as hex
            return BitConverter
                .ToString(((HashAlgorithm)CryptoConfig.CreateFromName("MD5")).ComputeHash(bytes)).Replace("-", String.Empty).ToLower();
        }
    }
}
