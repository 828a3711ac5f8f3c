using Xunit;

// The tests share the game's one Context, the scene list and the data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CVParamsWriterTests
{
	[Fact]
	public void PrintThenPrintlnMakeOneLineAndLinesIsACopy()
	{
		CVParamsWriter w = new CVParamsWriter("test");
		w.print("a");
		w.print("b");
		w.println("c");
		w.println("d");
		string[] lines = w.lines();
		Assert.Equal(new string[] { "abc", "d" }, lines);
		lines[0] = "changed";
		Assert.Equal("abc", w.lines()[0]);
	}
}
