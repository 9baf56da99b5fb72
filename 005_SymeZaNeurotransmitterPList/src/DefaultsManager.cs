using System;

namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// The answer to "is this copy registered?": IsAllgood is registered, every other value is not.
	/// NewInvalid: no key entered; Invalid: a key that no analyzer accepts.
	/// </summary>
	public enum SignalWellformedness
	{
		IsAllgood,
		NewInvalid,
		Invalid,
		Obsolete,
		WrongVersion,
		InvalidQuantity,
	}

	/// <summary>
	/// Holds the registration name (Message) and key (Key) and asks the analyzers about them.
	/// </summary>
	public class DefaultsManager
	{
		static readonly DefaultsManager _sharedManager = new DefaultsManager();

		string _key;
		string _message;

		public static DefaultsManager SharedManager
		{
			get { return _sharedManager; }
		}

		/// <summary>
		/// Raised when a new Key or Message changes the answer of SignalWellFormedness.
		/// </summary>
		public event EventHandler WellformednessChanged;

		public BaseRegistrationAnalyzer[] Analyzers { get; set; }

		public string Key
		{
			get { return _key; }
			set { Change(() => _key = value); }
		}

		public string Message
		{
			get { return _message; }
			set { Change(() => _message = value); }
		}

		/// <summary>
		/// The first analyzer that does not answer Invalid decides.
		/// </summary>
		public SignalWellformedness SignalWellFormedness()
		{
			if (String.IsNullOrEmpty(_key))
			{
				return SignalWellformedness.NewInvalid;
			}
			SignalWellformedness answer = SignalWellformedness.Invalid;
			foreach (BaseRegistrationAnalyzer analyzer in Analyzers ?? new BaseRegistrationAnalyzer[0])
			{
				answer = analyzer.Analyze(_message, _key);
				if (answer != SignalWellformedness.Invalid)
				{
					break;
				}
			}
			return answer;
		}

		void Change(Action set)
		{
			SignalWellformedness before = SignalWellFormedness();
			set();
			if (SignalWellFormedness() != before)
			{
				WellformednessChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
