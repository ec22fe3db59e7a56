/*
 * Reads a launcher config given as JSON-like text and picks the patch to download for an installed
 * version. The constructor parses the text once into nested dictionaries, array lists and strings,
 * using the recursive parse. The from method then scans the "patches" list and uses compare to
 * keep the highest "to" version among the entries whose "from" matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Launchie
{
	public class ConfigReader
	{
		private Dictionary<string, object> _data;
		private string _baseURL;

		public ConfigReader(string config, string base_url)
		{
			try {
				// The hand-written parser returns a Dictionary for an object, an ArrayList for an
				// array and a string for a quoted value; numbers, booleans and any other character
				// are not recognised and end in the error below.
				_data = (Dictionary<string, object>)parse(config);
			} catch {
				// Any failure inside the parser surfaces as this one exception, including reading
				// past the end of the text.
				throw new Exception("Error while parsing config.json");
			}

			_baseURL = base_url;
		}

		public string[] from(string version)
		{
			var patch_list = (ArrayList)_data["patches"];

			// Starts as the installed version so that only a higher candidate replaces it; if none
			// does, from returns null.
			object target = version;

			foreach (Dictionary<string, object> item in patch_list) {
				if (version.Equals(item["from"])) {
					ArrayList to_list;

					// A single "to" value is wrapped in a one-item list so that both forms go
					// through the loop below.
					if (!(item["to"] is ArrayList)) {
						to_list = new ArrayList();
						to_list.Add(item["to"]);
					} else {
						to_list = (ArrayList)item["to"];
					}

					foreach (var to in to_list) {
						var to_str = to is string ? (string)to : (string)((Dictionary<string, object>)to)["ver"];
						// compare gives -1 when its first argument is higher: for "1.10" against
						// "1.2", 10 beats 2, so "1.10" is kept.
						if (compare(to_str, target) == -1) 
							target = to;
					}
				}
			}

			if (target.Equals(version))
				return null;

			if (!(target is string)) {
				var target_dict = (Dictionary<string, object>)target;
				// An entry with its own url is returned as that url, with no file name.
				if(target_dict.ContainsKey("url"))
					return new string[] { (string)target_dict["url"], null, "" + target_dict["ver"] };
				
				target = target_dict["ver"];
			}

			// For version "1.0" and target "1.2" this gives the base URL, "1.0_1.2.zip" and "1.2".
			return new string[] { _baseURL, version + "_" + target + ".zip", "" + target };
		}

		/// <summary>
		/// Compares dotted versions part by part and returns 1 when b is higher, -1 when a is
		/// higher and 0 when they are equal. The shorter one is padded with "0" parts, so "1.2"
		/// equals "1.2.0".
		/// </summary>
		private int compare(string a, object b)
		{
			List<string> a_vec;
			List<string> b_vec;
			string b_str;

			if (b is string)
				b_str = (string)b;
			else
				b_str = (string)((Dictionary<string, object>)b)["ver"];
			
			a_vec = new List<string>(a.Split('.'));
			b_vec = new List<string>(b_str.Split('.'));

			var result = 0;

			while (a_vec.Count < b_vec.Count)
				a_vec.Add("0");

			while (b_vec.Count < a_vec.Count)
				b_vec.Add("0");

			for (var i = 0; i < a_vec.Count; i++) {
				int a_int;
				int b_int;

				if (int.TryParse(a_vec[i], out a_int) && int.TryParse(b_vec[i], out b_int)) {
					if (a_int < b_int) {
						result = 1;
						break;
					} else if (a_int > b_int) {
						result = -1;
						break;
					}
				} else {
					// A part that is not an integer is compared as text, with the operands swapped
					// so that a negative result still means a sorts after b.
					result = b_vec[i].CompareTo(a_vec[i]);
					if (result != 0)
						break;
				}
			}

			return result;
		}

		private object parse(string str)
		{
			var index = 0;
			return parse(str, ref index);
		}

		/// <summary>
		/// Recursive descent with index as a shared cursor. The separators ',', '}' and ']' are
		/// returned as char markers without being consumed, and the caller steps past them.
		/// </summary>
		private object parse(string str, ref int index)
		{
			var length = str.Length;

			while (index < length) {
				while (Array.IndexOf(" \t\r\n".ToCharArray(), str[index]) != -1) index++;

				if (str[index] == '{') {
					var dict = new Dictionary<string, object>();
					index++;

					while (true) {
						object key = parse(str, ref index);
						if (key is char) {
							var chr = (char)key;

							if (chr == ',') {
								index++;
								key = parse(str, ref index);
							} else if (chr == '}') {
								index++;
								return dict;
							}
						}

						while (Array.IndexOf(" \t\r\n".ToCharArray(), str[index]) != -1) index++;

						if (str[index] == ':')
							index++;
						else
							throw new Exception("Error while parsing config.json");

						var value = parse(str, ref index);
						dict[(string)key] = value;
					}
				} else if (str[index] == '}') {
					return '}';
				} else if (str[index] == '\'' || str[index] == '"') {
					var quote = str[index++];
					var value = "";

					// A string ends only at the quote that opened it.
					while (str[index] != quote) value += str[index++];

					index += 1;
					return value;

				} else if (str[index] == '[') {
					var array = new ArrayList();
					index += 1;

					while (true) {
						var value = parse(str, ref index);

						if (value is char) {
							if ((char)value == ',') {
								index++;
								value = parse(str, ref index);
							} else if ((char)value == ']') {
								index++;
								break;
							}
						}

						// A '}' inside an array is an error: nothing here consumes it.
						if (value is char && (char)value == '}') {
							throw new Exception("Error while parsing config.json");
						}

						array.Add(value);
					}

					return array;
				} else if (str[index] == ']') {
					return ']';
				} else if (str[index] == ',') {
					return ',';
				} else {
					throw new Exception("Error while parsing config.json");
				}
			}

			return null;
		}
	}
}
