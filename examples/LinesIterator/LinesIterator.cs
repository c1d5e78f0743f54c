namespace RentaRel.Examples
{
	using System;
	using RentaRel.CustomActionApi;

	/// <summary>
	/// Example loop step: one iteration per line of its Lines property, after expansion. Empty
	/// lines are skipped.
	/// </summary>
	public class LinesIterator : IteratorAction
	{
		private const string Property_Lines = "Lines";

		private string[] _lines;

		public override void Validate()
		{
			ValidateNonEmptyProperty(Property_Lines);
		}

		public override int InitialiseIterator()
		{
			_lines = ExpandProperty(Property_Lines).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			return _lines.Length;
		}

		public override string GetCurrentValue(int iteration)
		{
			return _lines[iteration];
		}
	}
}
