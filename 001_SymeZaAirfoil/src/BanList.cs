/*
 * Declares one shared static array of five uints, each starting at zero.
 */
namespace SymeZa.Airfoil {
  internal class BanList {
    public static uint[] skipList = new uint[5];
  }
}
