/*
 * Static helpers over an EnvDTE Properties collection: name lookups that turn any failure into
 * null, a debug dump, and a snapshot into a Hashtable that LoadProperties can write back.
 */
namespace TortaTec.EnvDte {
using System;
using System.Diagnostics;
using System.Collections;

using EnvDTE;

class PropertyUtils {
	private PropertyUtils() {}

	public static string GetPropertyString(Properties properties, string name) {
		Property property = GetProperty(properties, name);
		if(property == null) return null;
		return property.Value as string;
	}

	public static Property GetProperty(Properties properties, string name) {
		try {
			// Any exception from Item yields null, not only a missing name.
			return properties.Item(name);
		} catch(Exception) {
			return null;
		}
	}

	public static void DumpProperties(Properties properties) {
		foreach(Property property in properties)
			Debug.WriteLine(property.Name + " = " + property.Value);
	}

	public static IDictionary SaveProperties(Properties properties) {
		IDictionary dictionary = new Hashtable();
		foreach(Property property in properties) {
			dictionary[property.Name] = property.Value;
		}
		return dictionary;
	}

	public static void LoadProperties(Properties properties, IDictionary dictionary) {
		foreach(object key in dictionary.Keys) {
			// Exceptions are not caught here, so a failing key stops the loop with earlier keys
			// already written.
			properties.Item(key).Value = dictionary[key];
		}
	}
}
}
