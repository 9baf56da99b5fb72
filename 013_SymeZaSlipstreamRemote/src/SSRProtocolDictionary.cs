/*
 * JSON model of a protocol's command list: opt-in serialization exposes only Commands, as
 * "commands", and ToJSON writes compact JSON that leaves out nulls.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
	[JsonObject(MemberSerialization.OptIn)]
	public class SSRProtocolDictionary {
		private List<string> _commands;
		[JsonProperty(PropertyName="commands")]
		public List<string> Commands { get { return _commands; } set { _commands = value; } }
		/// <summary>
		/// The three arguments are not stored; this only starts an empty command list.
		/// </summary>
		public SSRProtocolDictionary(string friendlyName, string identifier, string icon) {
			_commands = new List<string>();
		}
		/// <summary>
		/// Leaves Commands null, so ToJSON omits the key.
		/// </summary>
		public SSRProtocolDictionary() {
		}
		
		public string ToJSON() {
			var settings = new JsonSerializerSettings();
			settings.NullValueHandling = NullValueHandling.Ignore;
			return JsonConvert.SerializeObject(this, Formatting.None, settings);
		}
		public override string ToString() {
			return this.ToJSON();
		}
	}
}
