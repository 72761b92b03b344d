/*
 * Holds the display text for one row of a price table: a range, a quantity, a unit price with its
 * unit label, a minimum billable amount, and a flag for the final row. Each property reads and
 * writes its backing field directly, with no checks and no change notification.
 */
#nullable enable

internal sealed class PriceRow
{
	private string rangeText;

	private string quantity;

	private string unitPriceText;

	private string unitLabel;

	private string minBillableText;

	private bool isLastRow;

	public string RangeText
	{
		get
		{
			return this.rangeText;
		}
		set
		{
			this.rangeText = value;
		}
	}

	public string Quantity
	{
		get
		{
			return this.quantity;
		}
		set
		{
			this.quantity = value;
		}
	}

	public string UnitPriceText
	{
		get
		{
			return this.unitPriceText;
		}
		set
		{
			this.unitPriceText = value;
		}
	}

	public string UnitLabel
	{
		get
		{
			return this.unitLabel;
		}
		set
		{
			this.unitLabel = value;
		}
	}

	public string MinBillableText
	{
		get
		{
			return this.minBillableText;
		}
		set
		{
			this.minBillableText = value;
		}
	}

	public bool IsLastRow
	{
		get
		{
			return this.isLastRow;
		}
		set
		{
			this.isLastRow = value;
		}
	}
}
