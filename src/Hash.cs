/*
 * Computes 32- and 64-bit FNV-1a hashes of a string, taking one UTF-16 char per step rather than
 * one byte.
 */
namespace jalberio
{
		public class Hash
		{
				public static uint hash( string str )
				{
						uint val = 2166136261;
						foreach (char c in str ) 
						{
								// Multiplication wraps under C#'s default unchecked arithmetic; an
								// empty string returns the offset basis.
								val = ( val ^ c ) * 16777619;				
						}
						return val;
				}
						
				public static ulong	hash64( string str )
				{
						const ulong kFnvPrime = 1099511628211;
						const ulong kFnvOffsetBasis = 14695981039346656037;
				
						ulong val = kFnvOffsetBasis;
						foreach (char c in str ) 
						{
								val = ( val ^ c ) * kFnvPrime;				
						}
						return val;		
				}
		}
}
