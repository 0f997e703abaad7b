// Stand-in for the phone's contact store (a device API, not rebuilt): contacts come from contacts.txt beside the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    /// <summary>
    /// A session on the contact store. Reads contacts.txt in the program's base directory, one
    /// contact a line as "first&lt;TAB&gt;middle&lt;TAB&gt;last"; no file means no contacts.
    /// </summary>
    public class OutlookSession : IDisposable
    {
        private ContactFolder contacts = new ContactFolder();

        public OutlookSession()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "contacts.txt");
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] fields = line.Split('\t');
                    if (fields.Length == 3)
                    {
                        Contact contact = new Contact();
                        contact.FirstName = fields[0];
                        contact.MiddleName = fields[1];
                        contact.LastName = fields[2];
                        contacts.Items.Add(contact);
                    }
                }
            }
        }

        public ContactFolder Contacts
        {
            get { return contacts; }
        }

        public void Dispose()
        {
        }
    }

    public class ContactFolder
    {
        private ContactCollection items = new ContactCollection();

        public ContactCollection Items
        {
            get { return items; }
        }
    }

    public class ContactCollection
    {
        private List<Contact> contacts = new List<Contact>();

        internal void Add(Contact contact)
        {
            contacts.Add(contact);
        }

        public int Count
        {
            get { return contacts.Count; }
        }

        public Contact this[int index]
        {
            get { return contacts[index]; }
        }
    }

    public class Contact
    {
        public string FirstName;
        public string MiddleName;
        public string LastName;
    }
}
