/*
 * Plain carriers for parsed filter, sort and paging options; GenericManager skips Start rows, then
 * takes at most Length.
 */
namespace Common.Queryable
{
	public class Filter
	{
		public string Property { get; set; }
		public object Value { get; set; }
		public string Operator { get; set; }
	}

	public class Sort
	{
		public string Property { get; set; }
		public string Direction { get; set; }
	}

	public class Page
	{
		public int Start { get; set; }
		public int Length { get; set; }
	}
}
