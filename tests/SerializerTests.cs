/*
 * These xUnit tests check Serializer against its binary stream and JSON forms. Binary tests write
 * values into a NetBuffer through a NetOutStream, each under an index, then read them back in the
 * same order through a NetInStream over the same buffer. Other tests check that nulls load as
 * empty values, that JSON round trips under a comma-decimal culture, and that non-JSON text or a
 * cut-short buffer throws ExceptionStreamError. The last test has Call find field 0 after a field
 * with another index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace jalberio.tests
{
	public enum Color { Red = 1, Blue = 2 }

	public class Base
	{
		/// <summary>
		/// Sample.name is also tagged 1, and ProtoMemberClassRoundTrips expects both id and name to
		/// come back.
		/// </summary>
		[ProtoMember(1)]
		public int id;
	}

	/// <summary>
	/// key and value are typed object, while keyType and valueType report string and int; the tests
	/// store a string key and an int value and expect the same back.
	/// </summary>
	public class NamedCount : IPair
	{
		public object key { get; set; }
		public object value { get; set; }
		public Type keyType { get { return typeof(string); } }
		public Type valueType { get { return typeof(int); } }
	}

	public class Sample : Base
	{
		[ProtoMember(1)]
		public string name = "";
		[ProtoMember(2)]
		public List<long> values = new List<long>();
		[ProtoMember(3)]
		public Dictionary<string, double> scores = new Dictionary<string, double>();
		[ProtoMember(4)]
		public Addr addr = new Addr();
		[ProtoMember(5)]
		public Color color;
		[ProtoMember(6)]
		public NetBuffer raw;
		/// <summary>
		/// Members 7 and 8 pass extra flags to ProtoMember; the round-trip test only checks that
		/// their contents come back equal.
		/// </summary>
		[ProtoMember(7, true, false)]
		public List<int> packed = new List<int>();
		[ProtoMember(8, false, true)]
		public Dictionary<string, string> json = new Dictionary<string, string>();
		/// <summary>
		/// The test never sets this member, so it stays null, and it is asserted to load as null.
		/// </summary>
		[ProtoMember(9)]
		public Base missing;
		[ProtoMember(10)]
		public List<NamedCount> counts = new List<NamedCount>();
		[ProtoMember(11)]
		public Dictionary<int, NamedCount> countsById = new Dictionary<int, NamedCount>();
	}

	public class JsonSample : Base
	{
		[ProtoMember(1)]
		public string text = "";
		[ProtoMember(2)]
		public List<int> numbers = new List<int>();
		[ProtoMember(3)]
		public Dictionary<string, string> tags = new Dictionary<string, string>();
		[ProtoMember(4)]
		public Color color;
		[ProtoMember(5)]
		public bool flag;
		[ProtoMember(6)]
		public double ratio;
		[ProtoMember(7)]
		public Base inner = new Base();
		[ProtoMember(8)]
		public Dictionary<int, string> names = new Dictionary<int, string>();
		[ProtoMember(9)]
		public List<string> words = new List<string>();
		[ProtoMember(10)]
		public List<char> letters = new List<char>();
		[ProtoMember(11)]
		public float share;
	}

	public class SerializerTests
	{
		[Fact]
		public void ProtoMemberClassRoundTrips()
		{
			Sample s = new Sample();
			s.id = -7;
			s.name = "名字";
			s.values.AddRange(new long[] { 1, -2, long.MaxValue });
			s.scores["a"] = 1.5;
			s.addr = new Addr("127.0.0.1", 9000);
			s.color = Color.Blue;
			s.raw = new NetBuffer(new byte[] { 1, 2, 3 });
			s.packed.AddRange(new[] { 300, -1 });
			s.json["k"] = "v \"q\"";
			s.counts.Add(new NamedCount { key = "a", value = 4 });
			s.countsById[5] = new NamedCount { key = "b", value = -6 };

			NetBuffer buf = new NetBuffer();
			// The type is passed explicitly here; Load<Sample> reads index 0 back from a new
			// reader over the same buffer.
			Serializer.Save(new NetOutStream(buf), 0, typeof(Sample), s);
			Sample back = Serializer.Load<Sample>(new NetInStream(buf), 0);

			Assert.Equal(-7, back.id);
			Assert.Equal("名字", back.name);
			Assert.Equal(s.values, back.values);
			Assert.Equal(1.5, back.scores["a"]);
			// Addr has no equality check here, so its host and port are compared through ToString.
			Assert.Equal("127.0.0.1:9000", back.addr.ToString());
			Assert.Equal(Color.Blue, back.color);
			Assert.Equal(new byte[] { 1, 2, 3 }, back.raw.data);
			Assert.Equal(s.packed, back.packed);
			Assert.Equal(s.json, back.json);
			Assert.Null(back.missing);
			Assert.Equal("a", back.counts[0].key);
			Assert.Equal(4, back.counts[0].value);
			Assert.Equal("b", back.countsById[5].key);
			Assert.Equal(-6, back.countsById[5].value);
		}

		[Fact]
		public void GenericSaveOfNullsLoadsEmpty()
		{
			NetBuffer buf = new NetBuffer();
			NetOutStream os = new NetOutStream(buf);
			// Indices 0, 1 and 2 are written in order and read back in that order below.
			Serializer.Save<string>(os, 0, null);
			Serializer.Save<List<int>>(os, 1, null);
			Serializer.Save<Base>(os, 2, null);

			NetInStream ins = new NetInStream(buf);
			// A null string loads as "" and a null list as an empty list, but a null class object
			// stays null.
			Assert.Equal("", Serializer.Load<string>(ins, 0));
			Assert.Empty(Serializer.Load<List<int>>(ins, 1));
			Assert.Null(Serializer.Load<Base>(ins, 2));
		}

		[Fact]
		public void JsonRoundTrips()
		{
			JsonSample s = new JsonSample();
			s.id = 3;
			// The newline, quotes and backslash must be escaped in JSON text, and the CJK
			// character checks non-ASCII output.
			s.text = "line\n\"quoted\" \\ 中";
			s.numbers.AddRange(new[] { 5, -6 });
			s.tags["x"] = "y";
			s.color = Color.Red;
			s.flag = true;
			s.ratio = 0.25;
			s.inner.id = 42;
			s.names[-3] = "x";
			s.names[2] = "two";
			s.words.AddRange(new[] { "x", "y z" });
			s.letters.AddRange(new[] { 'q', '中' });
			s.share = 1.5f;

			// 小数点写作逗号的区域设置下也写出、读回JSON的数
			CultureInfo culture = CultureInfo.CurrentCulture;
			// InvariantCulture is read-only, so a clone is edited. With "." as the group
			// separator, a parse using the current culture would not read "0.25" as a quarter.
			CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			comma.NumberFormat.NumberDecimalSeparator = ",";
			comma.NumberFormat.NumberGroupSeparator = ".";
			CultureInfo.CurrentCulture = comma;
			object o = null;
			try
			{
				Serializer.FromJson(Serializer.ToJson(typeof(JsonSample), s), typeof(JsonSample), ref o);
			}
			finally
			{
				// Restoring the culture in finally keeps a failing serializer from leaving the
				// comma culture in place for later tests.
				CultureInfo.CurrentCulture = culture;
			}
			JsonSample back = (JsonSample)o;

			Assert.Equal(3, back.id);
			Assert.Equal(s.text, back.text);
			Assert.Equal(s.numbers, back.numbers);
			Assert.Equal(s.tags, back.tags);
			Assert.Equal(Color.Red, back.color);
			Assert.True(back.flag);
			Assert.Equal(0.25, back.ratio);
			Assert.Equal(42, back.inner.id);
			Assert.Equal(s.names, back.names);
			Assert.Equal(s.words, back.words);
			Assert.Equal(s.letters, back.letters);
			Assert.Equal(1.5f, back.share);
		}

		[Fact]
		public void FromJsonRejectsText()
		{
			object o = null;
			Assert.Throws<ExceptionStreamError>(() => Serializer.FromJson("not json", typeof(JsonSample), ref o));
		}

		[Fact]
		public void TruncatedStreamThrowsStreamError()
		{
			NetBuffer buf = new NetBuffer();
			Serializer.Save(new NetOutStream(buf), 0, typeof(string), "hello");
			// Dropping the last byte leaves the string payload one byte short, which must raise
			// ExceptionStreamError rather than yield a partial string.
			buf.length -= 1;
			Assert.Throws<ExceptionStreamError>(() => Serializer.Load<string>(new NetInStream(buf), 0));
		}

		[Fact]
		public void SkipsUnknownField()
		{
			NetBuffer buf = new NetBuffer();
			NetOutStream os = new NetOutStream(buf);
			// Index 1 is written before index 0, so Get<string>(0) must skip the whole list field
			// to find the answer.
			Serializer.Save(os, 1, typeof(List<string>), new List<string> { "a", "b" });
			Serializer.Save(os, 0, typeof(string), "answer");

			Call call = new Call();
			call.Incoming(buf);
			Assert.Equal("answer", call.Get<string>(0));
		}
	}
}
