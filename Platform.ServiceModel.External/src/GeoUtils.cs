using System;
using System.Linq;

namespace Platform.ServiceModel.External
{
	/// <summary>
	/// Utilities for converting and calculating geo coordinates.
	/// </summary>
	public static class GeoUtils
	{
		/// <summary>
		/// Radius constants for distance math in miles. Results are only as consistent as the unit
		/// chosen, so miles and kilometres should not be mixed.
		/// </summary>
		public const double EarthRadiusInMiles = 3956.0;
		/// <summary>
		/// Same radius in kilometres, for use with kilometre distances.
		/// </summary>
		public const double EarthRadiusInKilometers = 6367.0;

		/// <summary>
		/// Works in float, so very large distances lose precision. For example, 1500 m becomes 1.5
		/// km, and 1.5 × 0.6213712 gives about 0.932 miles.
		/// </summary>
		public static float MetersToMiles(float distance)
		{
			// Convert meters to kilometers then kilometers to miles
			return (distance / 1000) * 0.6213712f;
		}

		/// <summary>
		/// The first two values are the latitude and longitude, also returns altitude if available
		/// </summary>
		public static double[] ToGeoPosition(this string geoString)
		{
			// A null or empty string gives null, not an array, so callers must check for null
			// before indexing the result.
			if (string.IsNullOrEmpty(geoString))
			{
				return null;
			}
            // Only the text before the first '|' is a position, and anything after it is dropped.
            // For example, "45.1 -93.2|x" keeps "45.1 -93.2".
            geoString = geoString.Split('|')[0];
			// Values are separated by single spaces, so a double space makes an empty element and
			// shifts every later value along by one.
			var split = geoString.Split(' ');
			// The array always has five doubles, and the int zeros widen to double. Any slot
			// without a value stays 0.
			var position = new[] { 0d, 0d, 0, 0, 0 };
			// The first value is always read, because Split always returns at least one element.
			position[0] = SharedUtils.DoubleParseSafe(split[0]);
			// Each later slot is filled only when the string has that many parts. For example,
			// "45.1 -93.2 250" gives [45.1, -93.2, 250, 0, 0].
			if (split.Length > 1)
			{
				position[1] = SharedUtils.DoubleParseSafe(split[1]);
			}
			if (split.Length > 2)
			{
				position[2] = SharedUtils.DoubleParseSafe(split[2]);
			}

			if (split.Length > 3)
			{
				position[3] = SharedUtils.DoubleParseSafe(split[3]);
			}
			// Any parts after the fifth are ignored.
			if (split.Length > 4)
			{
				position[4] = SharedUtils.DoubleParseSafe(split[4]);
			}
			// A 0 in any slot cannot be told apart from a value that was missing or failed to
			// parse.
			return position;
		}

		/// <summary>
		/// Returns the geo part that follows the first '|' in a media answer value, or an empty
		/// string when there is none.
		/// </summary>
		public static string GetMediaGeo(string answerValue)
		{
			// A null or empty value gives an empty string, never null.
			if (string.IsNullOrEmpty(answerValue))			
			{				
				return string.Empty;			
			}
			// geo value is the second part of the string if available
			if (!answerValue.Contains("|"))
			{
				return string.Empty;
			}

			// Only the second segment is returned. For example, "a.jpg|45.1 -93.2|z" gives "45.1
			// -93.2", and "a.jpg|" gives "".
			return answerValue.Split('|')[1];
		}
	}
}
