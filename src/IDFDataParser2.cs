/*
 * Parses a fixed 32-character numeric string, which may be prefixed by "DATA:", into an
 * IDFData<T>. The string holds five colour indices, brightness, darkness, seven chakra sizes,
 * reliability, balance factor, sample count and gender, each at a fixed position. Input that is
 * not a string, or has the wrong length, only marks the data invalid. Any field that fails to
 * parse or is out of range resets all fields through SetInvalid and throws IDFParseException. T is
 * the colour type, and each colour is resolved from its index by IDFData<T>.GetColor.
 */
namespace AuraVSCommunications 
{
	using System;
    
    public class IDFDataParser2<T> : IDataParser<T>
	{
        // If that pesky header is there we will parse it away
		const string DTA_HEADER = "DATA:";

		public void Parse(object inputDta, IDFData<T> dta)
		{
			// Input that is not a string is marked invalid without throwing.
			string inputString = inputDta as string;

			if (inputString == null)
			{
				SetInvalid(dta);
				return;
			}

			if (inputString.StartsWith(DTA_HEADER))
			{
				inputString = inputString.Remove(0, DTA_HEADER.Length);
			}

			// Layout: 0-4 are colours; 5 is brightness; 6 is darkness; 7-20 are chakra sizes, two
			// digits each from Root up to Crown; 21-22 are reliability; 23-24 are balance; 25-30
			// are sample count; 31 is gender. "DATA:" plus 32 characters, 37 in all, passes once
			// the header is removed.
			if(inputString.Length != 32)
			{
				SetInvalid(dta);
				return;
			}

			// Set before parsing; every failure below calls SetInvalid, which clears it again
			// before throwing.
			dta.IsValid = true;
            
			try
			{
				ParseColors(inputString, dta);
				
				// Single digits from 0 to 9 with no range check; a non-digit such as "a" throws
				// FormatException, which is wrapped below.
				dta.AuraBrightness = System.Convert.ToInt32(inputString.Substring(5, 1));
				dta.AuraDarkness = System.Convert.ToInt32(inputString.Substring(6, 1));

				ParseChakraSizes(inputString, dta);

				// Two characters, so at most 99.
				dta.ReliabilityPercent = System.Convert.ToInt32(inputString.Substring(21, 2));
				dta.BalanceFactor = System.Convert.ToInt32(inputString.Substring(23, 2));
				// Two characters such as "-5" parse to a negative number, which this check
				// rejects.
				if (dta.BalanceFactor < 0 || dta.BalanceFactor > 99)
				{
					SetInvalid(dta);
                    throw new IDFParseException(String.Format("Corrupt IDF string encountered. Invalid Balance Factor size {0}", dta.BalanceFactor));
				}

				// Six characters, up to 999999.
				dta.SampleCount = System.Convert.ToInt32(inputString.Substring(25, 6));

				int gender = System.Convert.ToInt32(inputString.Substring(31, 1));
				// Only 0, 1 and 2 are accepted, and 2, Undefined, is then stored as Male.
				if (gender < 0 || gender > 2)
				{
					SetInvalid(dta);
                    throw new IDFParseException(string.Format("Corrupt IDF string encountered. Invalid gender specified: {0}", gender));
				}
				dta.Gender = (GenderEnum)gender;
                if (dta.Gender == GenderEnum.Undefined)
                {
                    dta.Gender = GenderEnum.Male;
                }
			}
			catch (FormatException fe)
			{
				// Every parse failure is rethrown as IDFParseException, with the original
				// exception kept as its inner exception.
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered: Format Exception", fe);
			}
			catch (OverflowException oe)
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered: Overflow Exception", oe);
			}
		}

		/// <summary>
		/// Accepts 1 to 20; for example, "00" and "21" are rejected.
		/// </summary>
		bool IsChakraSizeValid(int chakraSize)
		{
			if (chakraSize > 0 && chakraSize < 21)
				{
					return true;
				}

			return false;
		}

		/// <summary>
		/// Returns the index for a digit from 1 to 7 and -1 for anything else, such as "0", "8" or
		/// "x".
		/// </summary>
		int ValidateColorIndex(string colorIndex)
		{
			int color;
			if (int.TryParse(colorIndex, out color))
			{
				if (color > 0 && color < 8)
				{
					return color;
				}				
			}

			return -1;
		}

		/// <summary>
		/// Colours become default(T), and every numeric field becomes 1 rather than 0; Gender keeps
		/// its current value.
		/// </summary>
		void SetInvalid(IDFData<T> dta)
		{
			dta.IsValid = false;
			dta.CenterAuraColor = default(T);
			dta.TopAuraColor = default(T);
			dta.BottomAuraColor = default(T);
			dta.LeftAuraColor = default(T);
			dta.RightAuraColor = default(T);

            dta.CenterAuraColorValue = 1;
            dta.TopAuraColorValue = 1;
            dta.BottomAuraColorValue = 1;
            dta.LeftAuraColorValue = 1;
            dta.RightAuraColorValue = 1;

			dta.AuraBrightness = 1.0f;
			dta.AuraDarkness = 1.0f;

			dta.CrownChakraSize = 1;
			dta.ThirdEyeChakraSize = 1;
			dta.ThroatChakraSize = 1;
			dta.HeartChakraSize = 1;
			dta.SolarPlexusChakraSize = 1;
			dta.SacralChakraSize = 1;
			dta.RootChakraSize = 1;

			dta.ReliabilityPercent = 1.0f;
			dta.BalanceFactor = 1;
			dta.SampleCount = 1;
		}

		void ParseChakraSizes(string inputString, IDFData<T> dta)
		{
			// Sizes are read from the end of the block backwards, Crown at 19 down to Root at 7,
			// so the first failing chakra in that order is the one reported.
			dta.CrownChakraSize = System.Convert.ToInt32(inputString.Substring(19, 2));
			if (!IsChakraSizeValid(dta.CrownChakraSize))
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Crown Chakra Size is invalid.");
			}

			dta.ThirdEyeChakraSize = System.Convert.ToInt32(inputString.Substring(17, 2));
			if (!IsChakraSizeValid(dta.ThirdEyeChakraSize))
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Third Eye Chakra Size is invalid.");
			}

			dta.ThroatChakraSize = System.Convert.ToInt32(inputString.Substring(15, 2));
			if (!IsChakraSizeValid(dta.ThroatChakraSize))
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Throat Chakra Size is invalid.");
			}

			dta.HeartChakraSize = System.Convert.ToInt32(inputString.Substring(13, 2));
			if (!IsChakraSizeValid(dta.HeartChakraSize))
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Heart Chakra Size is invalid.");
			}

			dta.SolarPlexusChakraSize = System.Convert.ToInt32(inputString.Substring(11, 2));
			if (!IsChakraSizeValid(dta.SolarPlexusChakraSize))
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Solar Plexus Chakra Size is invalid.");
			}

			dta.SacralChakraSize = System.Convert.ToInt32(inputString.Substring(9, 2));
			if (!IsChakraSizeValid(dta.SacralChakraSize))
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Sacral Chakra Size is invalid.");
			}

			dta.RootChakraSize = System.Convert.ToInt32(inputString.Substring(7, 2));
			if (!IsChakraSizeValid(dta.RootChakraSize))
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Root Chakra Size is invalid.");
			}
		}

		/// <summary>
		/// Characters 0 to 4 are the centre, top, bottom, left and right colour indices, checked in
		/// that order.
		/// </summary>
		void ParseColors(string inputString, IDFData<T> dta)
		{
			string centerColorIndexString = inputString.Substring(0, 1);
			string topColorIndexString = inputString.Substring(1, 1);
			string bottomColorIndexString = inputString.Substring(2, 1);
			string leftColorIndexString = inputString.Substring(3, 1);
			string rightColorIndexString = inputString.Substring(4, 1);

			int colorIndex;
			if ((colorIndex = ValidateColorIndex(centerColorIndexString)) != -1)
			{
				dta.CenterAuraColorValue = colorIndex;
				dta.CenterAuraColor = IDFData<T>.GetColor(colorIndex);
			}
			else
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Center Color of IDF string is invalid");
			}

			if ((colorIndex = ValidateColorIndex(topColorIndexString)) != -1)
			{
				dta.TopAuraColorValue = colorIndex;
				dta.TopAuraColor = IDFData<T>.GetColor(colorIndex);
			}
			else
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Top Color of IDF string is invalid");
			}

			if ((colorIndex = ValidateColorIndex(bottomColorIndexString)) != -1)
			{
				dta.BottomAuraColorValue = colorIndex;
				dta.BottomAuraColor = IDFData<T>.GetColor(colorIndex);
			}
			else
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Bottom Color of IDF string is invalid");
			}

			if ((colorIndex = ValidateColorIndex(leftColorIndexString)) != -1)
			{
				dta.LeftAuraColorValue = colorIndex;
				dta.LeftAuraColor = IDFData<T>.GetColor(colorIndex);
			}
			else
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Left Color of IDF string is invalid");
			}

			if ((colorIndex = ValidateColorIndex(rightColorIndexString)) != -1)
			{
				dta.RightAuraColorValue = colorIndex;
				dta.RightAuraColor = IDFData<T>.GetColor(colorIndex);
			}
			else
			{
				SetInvalid(dta);
                throw new IDFParseException("Corrupt IDF string encountered. Right Color of IDF string is invalid");
			}
		}
	}
}
