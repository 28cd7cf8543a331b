/*
 * Tests Module's string helpers on std.basic_string values held on the stack. It covers
 * construction from C text or from another string, whole and partial assignment, size and C-string
 * access, and reset. Each test resets its strings at the end.
 */
using System.Runtime.InteropServices;
using Xunit;

public unsafe class StringTests
{
	/// <summary>
	/// Checks that StringSize agrees with strlen of the C text before converting that text to a
	/// managed string.
	/// </summary>
	private static string read(std.basic_string* text)
	{
		Assert.Equal(Module.StringSize(text), Module.strlen(Module.StringCStr(text)));
		return Marshal.PtrToStringAnsi((System.IntPtr)Module.StringCStr(text));
	}

	[Fact]
	public void constructsShortAndLongTextAndAssignsFromItsOwnText()
	{
		std.basic_string shortText, longText;
		fixed (byte* c = new byte[] { (byte)'a', (byte)'b', (byte)'c', 0 })
		{
			Module.StringConstruct(&shortText, (sbyte*)c);
		}
		// GetBytes adds no terminator, so the text ends with an explicit \0.
		fixed (byte* c = System.Text.Encoding.ASCII.GetBytes("more than fifteen characters\0"))
		{
			Module.StringConstruct(&longText, (sbyte*)c);
		}
		Assert.Equal(3u, Module.StringSize(&shortText));
		Assert.Equal("abc", read(&shortText));
		// The text is 28 characters long, past the 15 that the short case holds.
		Assert.Equal(28u, Module.StringSize(&longText));
		Assert.Equal("more than fifteen characters", read(&longText));

		// Assigns 4 characters starting at offset 5 of the string's own buffer, which gives
		// "than".
		Module.StringAssign(&longText, Module.StringCStr(&longText) + 5, 4u);
		Assert.Equal("than", read(&longText));
		Module.StringReset(&shortText);
		Module.StringReset(&longText);
	}

	[Fact]
	public void copiesAPartOfAnotherStringAndGrowsFromHeapToHeap()
	{
		std.basic_string source, copy;
		fixed (byte* c = System.Text.Encoding.ASCII.GetBytes("0123456789abcdefgh\0"))
		{
			Module.StringConstruct(&source, (sbyte*)c);
		}
		Module.StringConstruct(&copy, &source);
		Assert.Equal("0123456789abcdefgh", read(&copy));
		// From offset 10 of the 18-character source, the count uint.MaxValue takes only the 8
		// characters that remain.
		Module.StringAssign(&copy, &source, 10u, uint.MaxValue);
		Assert.Equal("abcdefgh", read(&copy));
		Module.StringAssign(&copy, &source, 2u, 3u);
		Assert.Equal("234", read(&copy));
		// A lambda cannot take the address of a local, so the pointer is taken beforehand.
		std.basic_string* sourcePointer = &source;
		// Offset 19 lies past the size of 18, so the call is expected to throw.
		Assert.ThrowsAny<System.Exception>(() => Module.StringAssign(sourcePointer, sourcePointer, 19u, 1u));

		// This 39-character text is longer than anything copy has held, so the assignment must
		// grow it.
		fixed (byte* c = System.Text.Encoding.ASCII.GetBytes("a text longer than the first heap block\0"))
		{
			Module.StringAssign(&copy, (sbyte*)c);
		}
		Assert.Equal("a text longer than the first heap block", read(&copy));
		Module.StringReset(&source);
		Module.StringReset(&copy);
	}
}
