/*
 * Marks a field with an index plus binary and json flags, both false unless given. The getters
 * return these values unchanged to whatever code reads the attribute.
 */
using System;

namespace jalberio
{
		[AttributeUsage(AttributeTargets.Field)]
		public class ProtoMemberAttribute : Attribute
		{
				int			index_;
				bool		binary_;
				bool		json_;

				public ProtoMemberAttribute(int index, bool binary = false, bool json = false)
				{
						index_ = index;
						binary_ = binary;
						json_ = json;
				}

				public int getIndex()
				{
						return index_;
				}

				public bool getBinary()
				{
						return binary_;
				}

				public bool getJson()
				{
						return json_;
				}
		} // endof class ProtoMemberAttribute
} // endof namespace
