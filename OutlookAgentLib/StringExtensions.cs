/*
 * String helpers for case-insensitive comparison, deleting files, and turning text into UTF-16
 * registry bytes by way of a hex string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OutlookAgentLib
{
   public static class StringExtensions
   {
      public static bool EqualsIgnoreCase(this string str, string compare)
      {
         return string.Equals(str, compare, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Trims both sides before comparing. A null or empty str gives false, while a null compare
      /// with a non-empty str throws.
      /// </summary>
      public static bool CompareIgnoreCase(this string str, string compare)
      {
         if (string.IsNullOrEmpty(str))
            return false;

         return str.Trim().Equals(compare.Trim(), StringComparison.OrdinalIgnoreCase);
      }

      public static bool ContainsIgnoreCase(this string str, string contains)
      {
         if (string.IsNullOrEmpty(str))
            return false;

         return str.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0;
      }

      public static bool StartsWithIgnoreCase(this string str, string startswith)
      {
         if (string.IsNullOrEmpty(str))
            return false;

         return str.StartsWith(startswith, StringComparison.OrdinalIgnoreCase);
      }

      public static bool EndsWithIgnoreCase(this string str, string endswith)
      {
         if (string.IsNullOrEmpty(str))
            return false;

         return str.EndsWith(endswith, StringComparison.OrdinalIgnoreCase);
      }

      public static bool ContainsIgnoreCase(this List<string> list, string contains)
      {
         if (list == null || list.Count == 0)
            return false;

         return list.Contains(contains, StringComparer.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Deletes each file of the list that exists; one that cannot be deleted is skipped.
      /// </summary>
      public static void DeleteFiles(this List<string> paths)
      {
         // A null list throws before the loop starts.
         foreach (var path in paths)
         {
            try
            {
               if (System.IO.File.Exists(path))
                  System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
               Log.Error(ex, "Could not delete {0}", path);
            }
         }
      }

      //ascii value pairs so convert to unicode for registry:
      //e.g. 48 00 00 00
      public static byte[] ConvertHexStringToBytes(this string str)
      {
         // Reads two hex digits per byte, so "4100" gives {0x41, 0x00}. An odd last digit is
         // dropped, and a non-hex pair makes Convert.ToByte throw.
         byte[] bytes = new byte[str.Length / 2];
         for (int i = 0; i < bytes.Length; i++)
         {
            bytes[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
         }
         return bytes;
      }
      /// <summary>
      /// Encodes the string as ASCII, so non-ASCII characters become '?', then widens each byte to
      /// UTF-16 little-endian and writes each byte as two hex digits; for example, "A" gives
      /// "4100".
      /// </summary>
      public static string GetUnicodeBytesStr(this string asciiStr)
      {
         StringBuilder convStr = new StringBuilder(); //convert the byte to hex stored as string
         byte[] opBytes = System.Text.Encoding.ASCII.GetBytes(asciiStr); //convert the string to ascii byte array
         //convert ascii bytes to unicode bytes .
         byte[] convertedBytes = System.Text.Encoding.Convert(System.Text.Encoding.ASCII, System.Text.Encoding.Unicode, opBytes);
         foreach (byte item in convertedBytes) convStr.Append(item.ToString("X2"));
         return convStr.ToString();
      }
      /// <summary>
      /// Makes a round trip through hex, so "AB" gives {0x41, 0x00, 0x42, 0x00}.
      /// </summary>
      public static byte[] StringToByteArray(this string str)
      {
         string hex = GetUnicodeBytesStr(str);
         return ConvertHexStringToBytes(hex);
      }

      public static string StripNonAscii(this string str)
      {
         if (string.IsNullOrWhiteSpace(str)) return string.Empty;
         // Replaces each character outside ASCII with a space, so "café" gives "caf ". Null, empty
         // or whitespace-only input gives an empty string.
         return Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(Encoding.ASCII.EncodingName, new EncoderReplacementFallback(" "), new DecoderExceptionFallback()), Encoding.UTF8.GetBytes(str)));
      }
   }
}
