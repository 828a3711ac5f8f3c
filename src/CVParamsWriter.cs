/*
 * Buffers text the way a line printer does: print appends to a pending fragment, println joins
 * that fragment with its argument into one stored line, and lines copies the stored lines out in
 * order.
 */
using System.Collections;

public class CVParamsWriter
{
	internal int lineNum = 0;
	internal ArrayList storedLines = new ArrayList();
	internal string paramsName = "none";
	internal string data = string.Empty;

	public CVParamsWriter(string s)
	{
		paramsName = s;
	}


	public void println(string s)
	{
		s = data + s;
		storedLines.Insert(lineNum, s);
		lineNum++;
		data = string.Empty;
	}

	public void print(string s)
	{
		data = data + s;
	}



	public string[] lines()
	{
		string[] lines = new string[storedLines.Count];
		for (int i = 0; i < storedLines.Count; i++)
		{
			lines[i] = ((string)storedLines[i]);
		}
		return lines;
	}

}
