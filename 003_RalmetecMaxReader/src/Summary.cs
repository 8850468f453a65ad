/*
 * Builds the JSON for a run summary by hand. It writes the counts, the material and skipped lists,
 * and the elapsed seconds rounded to two places in invariant culture. The error field appears only
 * when Error is set.
 */
using System.Globalization;
using System.Text;

namespace Ralmetec.MaxReader;

// Run summary, serialized as one JSON object.
internal sealed class Summary
	{
	public int Objects;
	public int Meshes;
	public long Triangles;
	public readonly List<string> Materials = [];
	public List<string> Skipped = [];
	public string? Error;

	public string ToJson(double seconds)
		{
		StringBuilder sb = new();
		sb.Append("{\"objects\":").Append(Objects)
			.Append(",\"meshes\":").Append(Meshes)
			.Append(",\"triangles\":").Append(Triangles)
			.Append(",\"materials\":");
		AppendList(sb, Materials);
		sb.Append(",\"skipped\":");
		AppendList(sb, Skipped);
		sb.Append(",\"seconds\":").Append(Math.Round(seconds, 2).ToString(CultureInfo.InvariantCulture));
		if(Error != null)
			{
			sb.Append(",\"error\":");
			AppendString(sb, Error);
			}
		return sb.Append('}').ToString();
		}

	private static void AppendList(StringBuilder sb, List<string> items)
		{
		sb.Append('[');
		for(int i = 0; i < items.Count; i++)
			{
			if(i > 0) sb.Append(',');
			AppendString(sb, items[i]);
			}
		sb.Append(']');
		}

	private static void AppendString(StringBuilder sb, string s)
		{
		sb.Append('"');
		foreach(char c in s)
			switch(c)
				{
				case '"':  sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				default:
					if(c < 0x20 || c >= 0x7F) sb.Append("\\u").Append(((int)c).ToString("x4"));
					else sb.Append(c);
					break;
				}
		sb.Append('"');
		}
	}
