// Stand-in for ElredorEPLibrary's ConfigurationManager, which no registry serves: it reads the
// passwords that EPBatchFacility.xml holds as <Password user="..." key="...">...</Password>.
using System;
using System.Linq;
using System.Xml.Linq;

namespace ElredorEPLibrary
{
   public class ConfigurationManager
   {
      public static ConfigurationManager Instance { get; } = new ConfigurationManager();
      private XDocument document;

      public void Initialize(string path)
      {
         document = XDocument.Load(path);
      }

      public string PasswordForKey(string user, string key)
      {
         var password = document.Root.Elements("Password").FirstOrDefault(p => (string)p.Attribute("user") == user && (string)p.Attribute("key") == key);
         if (password == null)
         {
            throw new Exception("No password for login " + user + " in EPBatchFacility.xml.");
         }
         return password.Value;
      }
   }
}
