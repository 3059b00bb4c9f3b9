// Stand-in for JSONObject (the JSON tree plug-in): a real tree in key order, parsed and printed by Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

public class JSONObject
{
	public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }
	public enum PrintStreamOptions { None, Pretty }

	public Type type;
	public List<string> keys;		// OBJECT only, in the order of the text; null otherwise
	public List<JSONObject> list;	// OBJECT values (beside keys) or ARRAY items; null otherwise
	public string str;				// STRING only (unescaped); null otherwise
	public bool b;					// BOOL only
	double num;						// NUMBER only

	public float n { get { return (float)num; } }
	public bool IsObject { get { return type == Type.OBJECT; } }
	public bool IsArray { get { return type == Type.ARRAY; } }
	public bool IsString { get { return type == Type.STRING; } }
	public bool IsNumber { get { return type == Type.NUMBER; } }
	public bool IsBool { get { return type == Type.BOOL; } }

	// A blank node is NULL; the first AddField makes it an OBJECT.
	public JSONObject() { }

	public JSONObject(Type t) { Become(t); }

	// Throws JsonException on text that isn't JSON. The depth and strictness arguments are ignored.
	public JSONObject(string text, int maxDepth, bool storeExcessLevels, bool strict)
	{
		var r = new JsonTextReader(new StringReader(text ?? "")) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
		Next(r);
		Fill(r);
		while (r.Read())
			if (r.TokenType != JsonToken.Comment) throw new JsonReaderException("Additional text after the JSON value");
	}

	public static JSONObject Create() { return new JSONObject(); }

	// Null when the text isn't JSON.
	public static JSONObject Create(string text, int maxDepth, bool storeExcessLevels, bool strict)
	{
		try { return new JSONObject(text, maxDepth, storeExcessLevels, strict); }
		catch (JsonException) { return null; }
	}

	public static JSONObject ParseStream(string text) { return Create(text, -2, false, false); }

	static JsonToken Next(JsonReader r)
	{
		do { if (!r.Read()) throw new JsonReaderException("Unexpected end of JSON"); }
		while (r.TokenType == JsonToken.Comment);
		return r.TokenType;
	}

	void Fill(JsonReader r)
	{
		switch (r.TokenType)
		{
		case JsonToken.StartObject:
			Become(Type.OBJECT);
			while (Next(r) == JsonToken.PropertyName)
			{
				string key = (string)r.Value;
				Next(r);
				var v = new JSONObject();
				v.Fill(r);
				AddField(key, v);
			}
			break;
		case JsonToken.StartArray:
			Become(Type.ARRAY);
			while (Next(r) != JsonToken.EndArray)
			{
				var v = new JSONObject();
				v.Fill(r);
				list.Add(v);
			}
			break;
		case JsonToken.String: type = Type.STRING; str = (string)r.Value; break;
		case JsonToken.Integer:
		case JsonToken.Float: type = Type.NUMBER; num = Convert.ToDouble(r.Value, CultureInfo.InvariantCulture); break;
		case JsonToken.Boolean: type = Type.BOOL; b = (bool)r.Value; break;
		case JsonToken.Null:
		case JsonToken.Undefined: break;
		default: throw new JsonReaderException("Unexpected " + r.TokenType);
		}
	}

	// Gives a NULL node its type (and empty keys/list); a typed node stays as it is.
	void Become(Type t)
	{
		if (type != Type.NULL) return;
		type = t;
		if (t == Type.OBJECT) keys = new List<string>();
		if (t == Type.OBJECT || t == Type.ARRAY) list = new List<JSONObject>();
	}

	public void AddField(string name, JSONObject obj)
	{
		Become(Type.OBJECT);
		keys.Add(name);
		list.Add(obj ?? new JSONObject());
	}

	// A null string is stored as JSON null.
	public void AddField(string name, string val)
	{
		AddField(name, val == null ? new JSONObject() : new JSONObject { type = Type.STRING, str = val });
	}

	public void AddField(string name, int val) { AddField(name, new JSONObject { type = Type.NUMBER, num = val }); }

	public void Add(string val)
	{
		Become(Type.ARRAY);
		list.Add(new JSONObject { type = Type.STRING, str = val });
	}

	// The first field of that name, or null.
	public JSONObject GetField(string name)
	{
		int i = keys == null ? -1 : keys.IndexOf(name);
		return i < 0 ? null : list[i];
	}

	public JSONObject this[string name] { get { return GetField(name); } }

	public bool HasField(string name) { return GetField(name) != null; }

	// field gets the number (truncated), or fallback when it is missing or not a number.
	public void GetField(ref int field, string name, int fallback)
	{
		JSONObject f = GetField(name);
		field = f != null && f.IsNumber ? (int)f.num : fallback;
	}

	// field gets the string, or fallback when it is missing or not a string.
	public void GetField(ref string field, string name, string fallback)
	{
		JSONObject f = GetField(name);
		field = f != null && f.IsString ? f.str : fallback;
	}

	// The fields of an OBJECT as MData keeps them: strings as they are, whole numbers as integers
	// ("5"), other numbers as float text ("1.5"), bools as "1"/"0" (MData.GetBool reads an int).
	// Nested objects, arrays and nulls are left out: their owners read them with GetField.
	// Null for anything but an OBJECT.
	public Dictionary<string, string> ToDictionary()
	{
		if (type != Type.OBJECT) return null;
		var d = new Dictionary<string, string>();
		for (int i = 0; i < keys.Count; i++)
		{
			JSONObject v = list[i];
			if (v.type == Type.STRING) d[keys[i]] = v.str;
			else if (v.type == Type.NUMBER) d[keys[i]] = v.IsWhole ? ((long)v.num).ToString() : v.n.ToString();
			else if (v.type == Type.BOOL) d[keys[i]] = v.b ? "1" : "0";
		}
		return d;
	}

	bool IsWhole { get { return num == Math.Floor(num) && Math.Abs(num) < 1e15; } }

	public string PrintStream(PrintStreamOptions options) { return Print(options == PrintStreamOptions.Pretty); }

	public override string ToString() { return Print(false); }

	public string ToString(bool pretty) { return Print(pretty); }

	string Print(bool pretty)
	{
		var sw = new StringWriter(CultureInfo.InvariantCulture);
		using (var w = new JsonTextWriter(sw) { Formatting = pretty ? Formatting.Indented : Formatting.None })
			Write(w);
		return sw.ToString();
	}

	void Write(JsonWriter w)
	{
		switch (type)
		{
		case Type.OBJECT:
			w.WriteStartObject();
			for (int i = 0; i < keys.Count; i++)
			{
				w.WritePropertyName(keys[i]);
				list[i].Write(w);
			}
			w.WriteEndObject();
			break;
		case Type.ARRAY:
			w.WriteStartArray();
			foreach (JSONObject v in list) v.Write(w);
			w.WriteEndArray();
			break;
		case Type.STRING: w.WriteValue(str); break;
		case Type.NUMBER: if (IsWhole) w.WriteValue((long)num); else w.WriteValue(num); break;
		case Type.BOOL: w.WriteValue(b); break;
		default: w.WriteNull(); break;
		}
	}
}
