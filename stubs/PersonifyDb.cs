// Stand-in for the Personify (TIMSS) database: in-memory tables of the project's own row classes, loaded once
// from PersonifyDb.xml (shipped beside this file, copied to bin/ by the build). Changes live until the server stops.
using App.BO;
using SL.Business;
using SL.Data;
using Shopping.Data.DataObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Xml.Serialization;

namespace Personify
{
    public class PersonifyDb
    {
        public List<UserInfo> Customers { get; set; }
        public List<Membership> Memberships { get; set; }
        public List<Address> Addresses { get; set; }
        public List<EmergencyContactInfo> EmergencyContacts { get; set; }
        public List<ProductParameters> Products { get; set; }
        public List<WebShoppingCartItem> CartItems { get; set; }
        public List<SELECTOPTION> Codes { get; set; }
        public List<CCInfo> CCTypes { get; set; }
        public List<AddressStructure> AddressStructures { get; set; }
        public List<AdditionalOrderInfoList> Questions { get; set; }
        public List<AdditionalOrderInfoList> Answers { get; set; } = new List<AdditionalOrderInfoList>();
        public List<EntireOrderSummaryParameters> Orders { get; set; }

        public static readonly PersonifyDb Tables = Load();

        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        // A row as a query returns it: a copy, so that changing it leaves the table as it is.
        public static T Copy<T>(T row)
        {
            return (T)CloneMethod.Invoke(row, null);
        }

        // The seed keeps every number, flag and text as an XML attribute.
        private static PersonifyDb Load()
        {
            XmlAttributeOverrides overrides = new XmlAttributeOverrides();
            foreach (Type type in typeof(PersonifyDb).Assembly.GetTypes())
            {
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (property.PropertyType.IsValueType || property.PropertyType == typeof(string))
                    {
                        overrides.Add(type, property.Name, new XmlAttributes { XmlAttribute = new XmlAttributeAttribute() });
                    }
                }
            }
            using (FileStream seed = File.OpenRead(Path.Combine(HttpRuntime.BinDirectory, "PersonifyDb.xml")))
            {
                return (PersonifyDb)new XmlSerializer(typeof(PersonifyDb), overrides).Deserialize(seed);
            }
        }
    }
}
