/*
 * Wraps one AudioSource as event data, set once by the constructor and exposed read-only.
 */
using System;
using SymeZa.Hijacker;

namespace SymeZa.Airfoil
{
	internal class SourceSelectionEventArgs : EventArgs
	{
		AudioSource _selectedSource;

		/// <summary>
		/// The source is stored unchecked, so a null source passes through unchanged.
		/// </summary>
		internal SourceSelectionEventArgs(AudioSource source)
		{
			_selectedSource = source;
		}

		internal AudioSource SelectedSource
		{
			get { return _selectedSource; }
		}
	}
}
