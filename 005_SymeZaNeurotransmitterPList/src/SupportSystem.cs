using System;
using System.Configuration;

namespace SymeZa.Neurotransmitter
{
	public enum Product
	{
		Airfoil_Windows,
	}

	public enum StoreMode
	{
		Purchase,
		CrossGrade,
	}

	public enum SupportPage
	{
		FirewallError,
	}

	/// <summary>
	/// Opens the pages of the maker's site in the browser. The site is the "SupportSite" entry of
	/// the program's appSettings, else the address the About windows show.
	/// </summary>
	public static class SupportSystem
	{
		static string Site
		{
			get { return (ConfigurationManager.AppSettings["SupportSite"] ?? "https://www.vendor.example/").TrimEnd('/'); }
		}

		static void Open(string page, params object[] args)
		{
			LocalSystem.OpenURL(Site + String.Format(page, Array.ConvertAll(args, a => Uri.EscapeDataString(Convert.ToString(a)))));
		}

		public static void OpenHomePage()
		{
			Open("/");
		}

		public static void OpenStorePage(Product product, StoreMode mode = StoreMode.Purchase)
		{
			Open("/store/{0}?mode={1}", product, mode);
		}

		public static void OpenUpgradePage(Product product, string name, string code)
		{
			Open("/store/{0}?mode=upgrade&name={1}&code={2}", product, name, code);
		}

		public static void ContactSupport(Product product)
		{
			Open("/support/contact?product={0}", product);
		}

		public static void OpenSupportPage(SupportPage page)
		{
			Open("/support/{0}", page);
		}

		public static void RecoverLicense()
		{
			Open("/support/recover-license");
		}
	}
}
