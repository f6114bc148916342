using System;
using Voltaic.UI.Properties;

namespace Voltaic.Util
{
    class Customer
    {
        public String FullName;
        public String EmailAddress;
    }

    /// <summary>
    /// The licence of this copy, kept in the user settings. It changes only on a licence server's
    /// reply: "ACTIVATED" on its first line accepts the key and names the customer on the next
    /// two, "DEACTIVATED" releases it; any other reply is a refusal and changes nothing.
    /// </summary>
    class Registration
    {
        private static Registration instance;

        public static Registration getInstance()
        {
            if (instance == null)
                instance = new Registration();
            return instance;
        }

        public bool isRegistered()
        {
            return !String.IsNullOrEmpty(Settings.Default.licenceKey);
        }

        public int affiliateId()
        {
            return Settings.Default.affiliateId;
        }

        public String getKey()
        {
            return Settings.Default.licenceKey;
        }

        public Customer Customer
        {
            get
            {
                Customer customer = new Customer();
                customer.FullName = Settings.Default.customerName;
                customer.EmailAddress = Settings.Default.customerEmail;
                return customer;
            }
        }

        /// <summary>Takes the licence server's reply to activating key; true when accepted.</summary>
        public bool activated(String key, String reply)
        {
            String[] lines = reply.Replace("\r", "").Split('\n');
            if (lines[0].Trim() != "ACTIVATED" || lines.Length < 3)
                return false;
            Settings.Default.licenceKey = key;
            Settings.Default.customerName = lines[1].Trim();
            Settings.Default.customerEmail = lines[2].Trim();
            Settings.Default.Save();
            return true;
        }

        /// <summary>Takes the licence server's reply to deactivating this copy; true when released.</summary>
        public bool deactivated(String reply)
        {
            if (reply.Replace("\r", "").Split('\n')[0].Trim() != "DEACTIVATED")
                return false;
            Settings.Default.licenceKey = "";
            Settings.Default.customerName = "";
            Settings.Default.customerEmail = "";
            Settings.Default.Save();
            return true;
        }
    }
}
