using System;
using System.Collections.Generic;
using System.Linq;

namespace MiveRel.Service.Client.Common
{
    /// <summary>
    /// Conversion and formatting helpers for byte sizes, percentages and split 64-bit values.
    /// </summary>
    public static class ValueConvertor
    {
        /// <summary>
        /// The list index is the power of the base: 0 is B, 1 is KB and so on. A ulong never goes
        /// past index 6 with base 1000 or 1024.
        /// </summary>
        private static List<string> labelsInBytes = new List<string>() { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        private static List<string> labelsInBits = new List<string>() { "b", "Kb", "Mb", "Gb", "Tb", "Pb", "Eb", "Zb", "Yb" };

        public enum DigitalInformationUnit
        {
            bits,
            bytes
        }

        /// <summary>
        /// Tries Type.GetType first, then searches every assembly already loaded in the current
        /// domain. Returns null when nothing matches, so a type in an assembly that is not loaded
        /// yet is not found.
        /// </summary>
        public static Type GetType(string typeName)
        {
            var type = Type.GetType(typeName);
            if (type != null)
                return type;

            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = a.GetType(typeName);
                if (type != null)
                    return type;
            }

            return null;
        }

        /// <summary>
        /// Gib to byte convertor
        /// </summary>
        /// <param name="sizeInGb">Size in Gib</param>
        /// <returns>Size in bytes</returns>
        public static ulong GbToBytes(long sizeInGb)
        {
            // Multiplies by 1024 three times, so 1 becomes 1073741824 bytes.
            return (ulong)(sizeInGb * 1024 * 1024 * 1024);
        }

        /// <summary>
        /// Convert to capacity with units and return string
        /// </summary>
        /// <param name="inputBytes">Size in bytes</param>
        /// <param name="baseSize">Base degree (1024 or 1000)</param>
        /// <returns>String with units like 3,06Gb</returns>
        public static string ConvertToCapacityWithUnitsAndReturnString(ulong inputBytes, int baseSize, DigitalInformationUnit units)
        {
            List<string> unitLabels = units == DigitalInformationUnit.bits ? labelsInBits : labelsInBytes;
            // The order is the largest power of the base that does not exceed the input. Zero maps
            // to order 0 so that Log never receives zero. Example: 3290000000 with base 1024 gives
            // order 3, labelled GB.
            int order = inputBytes != 0 ? (int)Math.Floor(Math.Log(inputBytes, baseSize)) : 0;
            // The number is formatted with the current culture and written with no space before
            // the label, for example 3.06GB or 3,06GB.
            return ConvertToCapacity(inputBytes, baseSize) + unitLabels[order];
        }


        /// <summary>
        /// Returns only the unit label and always uses base 1024. For example, 1536 gives KB and 0
        /// gives B.
        /// </summary>
        public static string GetValueUnits(ulong inputBytes, DigitalInformationUnit units)
        {
            double baseSize = 1024;
            int order = 0;
            List<string> unitLabels = units == DigitalInformationUnit.bits ? labelsInBits : labelsInBytes;
            if (inputBytes != 0)
            {
                order = (int)Math.Floor(Math.Log(inputBytes, baseSize));

            }
            return unitLabels[order];

        }


        /// <summary>
        /// Convert input size to capacity in baseSize units
        /// </summary>
        /// <param name="inputBytes">Size in bytes</param>
        /// <param name="baseSize">Base degree (1024 or 1000)</param>
        /// <returns>Capacity</returns>

        public static double ConvertToCapacity(ulong inputBytes, int baseSize)
        {
            int MAX_PRECISION = 2;
            if (inputBytes != 0)
            {
                int order = (int)Math.Floor(Math.Log(inputBytes, baseSize));
                return Math.Round(inputBytes / Math.Pow(baseSize, order), MAX_PRECISION);
            }
            return 0;
        }

        /// <summary>
        /// Convert input size to capacity in baseSize units
        /// </summary>
        /// <param name="inputBytes">Size in bytes</param>
        /// <param name="order">Order of the units</param>
        /// <param name="baseSize">Base degree (1024 or 1000)</param>
        /// <returns>Capacity</returns>

        public static double ConvertToCapacity(ulong inputBytes, int order, int baseSize)
        {
            int MAX_PRECISION = 2;
            if (inputBytes != 0)
            {
                return Math.Round(inputBytes / Math.Pow(baseSize, order), MAX_PRECISION);
            }
            return 0;
        }
        /// <summary>
        /// Calculates how many percents is numerator from denominator
        /// </summary>
        /// <param name="numerator">Numerator in bytes</param>
        /// <param name="denominator">Denominator in bytes</param>
        /// <returns>String with percents like 25%</returns>
        public static string ConvertToPercentsAndReturnString(ulong numerator, ulong denominator)
        {
            int MAX_PRECISION = 0;
            if (denominator != 0)
            {
                // Casting to double before dividing avoids integer division, which would give 0
                // whenever the numerator is below the denominator.
                double result = (double)numerator / denominator * 100;
                return Math.Round(result, MAX_PRECISION) + "%";
            }
            return "0 %";
        }

        /// <summary>
        /// Calculates how many percents is numerator from denominator
        /// </summary>
        /// <param name="numerator">Numerator in bytes</param>
        /// <param name="denominator">Denominator in bytes</param>
        /// <returns>Percent</returns>

        public static double ConvertToPercents(ulong numerator, ulong denominator)
        {
            int MAX_PRECISION = 2;
            if (denominator != 0)
            {
                double result = (double)numerator / denominator * 100;
                return Math.Round(result, MAX_PRECISION);
            }
            return 0;
        }

        /// <summary>
        /// Convert size, which was got from 2 32-bit uints to 64-bit uint
        /// </summary>

        public static long ConvertFrom32BitTo64(uint sizeHigh, uint sizeLow)
        {
            // The high word is shifted into the upper 32 bits and ORed with the low word. Example:
            // high 1 and low 5 give 4294967301.
            return ((long)sizeHigh << 32) | sizeLow;
        }

    }
}
