using System;
using System.Text;

namespace OutlookAgentLib
{
   public static class ByteArrayExtensions
   {
      // Used currently for key reporting which may have non-ascii.
      public static string ArrayToString(this byte[] i_array)
      {
         string strU = string.Empty;
         try
         {
            strU = new string(Encoding.Unicode.GetChars(i_array));
            // in case we pick up a UTF16, demote to ASCII
            string strA = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(strU));
            if (strA != strU)
               strU = StringExtensions.GetUnicodeBytesStr(strA);
         }
         catch (Exception)
         {
            // Errors are swallowed, and whatever was decoded so far is returned.
         }

         return strU;
      }
   }
}
