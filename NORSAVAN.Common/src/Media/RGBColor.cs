/*
 * Holds a color as red, green and blue bytes plus an opacity byte, and compares colors by value.
 */
namespace NORSAVAN.Common.Media
{
	public class RGBColor
	{		
		public RGBColor(byte red, byte green, byte blue)
		{
			R = red;
			G = green;
			B = blue;
		}


		/// <summary>
		/// New colors start with opacity 100. Opacity takes part in equality and hashing, so equal
		/// channels with different opacity are different colors.
		/// </summary>
		public byte Opacity { get; set; } = 100;
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }

		/// <summary>
		/// Two nulls are equal, and a null never equals a non-null color.
		/// </summary>
		public static bool operator ==(RGBColor obj1, RGBColor obj2) 
		{
			// ReSharper disable once PossibleUnintendedReferenceComparison
			if (ReferenceEquals(obj1, obj2))
			{
				return true;
			}

			if (ReferenceEquals(obj1, null))
			{
				return false;
			}

			if (ReferenceEquals(obj2, null))
			{
				return false;
			}

			return obj1.Equals(obj2);
		}

		public static bool operator != (RGBColor obj1, RGBColor obj2)
		{
			return !(obj1 == obj2);
		}

		public bool Equals(RGBColor other)
		{
			if (ReferenceEquals(other, null))
			{
				return false;
			}
			
			// ReSharper disable once PossibleUnintendedReferenceComparison
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && Opacity.Equals(other.Opacity);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hashCode = R.GetHashCode();
				// Multiplying by 397 before each XOR makes channel order matter, so (1,2,3) and
				// (3,2,1) hash differently.
				hashCode = (hashCode * 397) ^ G.GetHashCode();
				hashCode = (hashCode * 397) ^ B.GetHashCode();
				hashCode = (hashCode * 397) ^ Opacity.GetHashCode();
				return hashCode;
			}
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as RGBColor);
		}
	}
}
