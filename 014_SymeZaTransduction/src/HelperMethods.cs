/*
 * Returns true when source equals target or differs by exactly tolerance, not by anything in
 * between; for example, (5, 7, 2) is true and (5, 6, 2) is false.
 */
namespace SymeZa.Transduction
{
	internal static class HelperMethods
	{
		public static bool EqualWithinRange(int source, int target, int tolerance )
		{
			if (source == target)			return true;

			if (source + tolerance == target)	return true;

			if (source - tolerance == target)	return true;

			return false;
		}
	}
}
