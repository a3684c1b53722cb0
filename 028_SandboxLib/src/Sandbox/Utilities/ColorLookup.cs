/*
 * Builds a case-insensitive table from each public static Color property on XNA's Color type,
 * keyed by property name, and answers lookups in both directions plus random picks. The table is
 * filled once in the static constructor and then only read.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using System.Text;

namespace Sandbox.Utilities
{
	public static class ColorLookup
	{
		static ColorLookup()
		{
			// Reflection keeps only properties whose type is Color, and OrdinalIgnoreCase makes
			// "red" and "Red" the same key.
			dictionary = typeof(Color).GetProperties(BindingFlags.Public | BindingFlags.Static)
				.Where(prop => prop.PropertyType == typeof(Color))
				.ToDictionary(prop => prop.Name, prop => (Color)prop.GetValue(null, null), StringComparer.OrdinalIgnoreCase);

			// Dump concepts
			string template =
@"              <Concept>
                <Name>{0}</Name>
                <Type>Container</Type>
                <Code>:setup()
	&lt; inherit colour\base-colour()
	R = {1}
	G = {2}
	B = {3}
	A = 1
	</Code>
              </Concept>";
			StringBuilder nameString = new StringBuilder();
			foreach (var pair in dictionary)
			{
				nameString.AppendLine(string.Format(template, pair.Key, pair.Value.R / 255f, pair.Value.G / 255f, pair.Value.B / 255f));
			}

			string list = nameString.ToString();
		}

		/// <summary>
		/// One generator is shared by Random and RandomName.
		/// </summary>
		private static Random RNG = new Random();



		private static readonly Dictionary<string, Color> dictionary;



		/// <summary>
		/// Unknown, null or empty names give Pink.
		/// </summary>
		public static Color FromName(string name)
		{
			return FromName(name, Color.Pink);
		}

		public static Color FromName(string name, Color defaultOnFail)
		{
			// dictionary is case insensitive, so this works for case insensitive names
			if (string.IsNullOrEmpty(name) || !dictionary.ContainsKey(name))
			{
				return defaultOnFail;
			}

			return dictionary[name];
		}

		public static Color? FromNameNullable(string name)
		{
			// dictionary is case insensitive, so this works for case insensitive names
			if (string.IsNullOrEmpty(name) || !dictionary.ContainsKey(name))
			{
				return null;
			}

			return dictionary[name];
		}

		/// <summary>
		/// Linear scan in dictionary enumeration order, so when several names hold equal colours
		/// the first one met is returned; a miss gives the text "Not Found" rather than null.
		/// </summary>
		public static string GetName(Color color)
		{
			foreach (var pair in dictionary)
			{
				if (pair.Value.Equals(color))
					return pair.Key;
			}

			return "Not Found";
		}

		/// <summary>
		/// Next(0, Count) picks an index from 0 to Count-1, and ElementAt walks the values to reach
		/// it, so each call is linear in the table size.
		/// </summary>
		public static Color Random()
		{
			return dictionary.Values.ElementAt(RNG.Next(0, dictionary.Count));
		}

		public static string RandomName()
		{
			return dictionary.Keys.ElementAt(RNG.Next(0, dictionary.Count));
		}

		/// <summary>
		/// Same scan as GetName, but a miss returns null.
		/// </summary>
		public static string FromColor(Color color)
		{
			foreach (var pair in dictionary)
			{
				if (color == pair.Value)
					return pair.Key;
			}

			return null;
		}
	}
}
