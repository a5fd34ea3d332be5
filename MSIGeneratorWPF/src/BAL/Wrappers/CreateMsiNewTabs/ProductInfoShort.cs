/*
 * Adapts a ProductInfo for display rows. A header instance returns column titles instead of
 * product values, so one type fills both the header row and the data rows.
 */
namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
	using BusinessLayer.DiffModel;

	public class ProductInfoShort
	{
		private readonly ProductInfo productInfo;

		/// <summary>
		/// A header instance never reads prodInfo.
		/// </summary>
		public ProductInfoShort(ProductInfo prodInfo, bool isHeader = false)
		{
			IsHeader = isHeader;
			this.productInfo = prodInfo;
		}

		public bool IsHeader { get; private set; }

		public string Name
		{
			get { return !IsHeader ? productInfo.Name : "Name"; }
		}

		public bool NotIsHeader
		{
			get
			{
				return !IsHeader;
			}
		}

		public string Publisher
		{
			get { return !IsHeader ? productInfo.Publisher : "Publisher"; }
		}

		public string Version
		{
			get { return !IsHeader ? productInfo.DisplayVersion : "Version"; }
		}
	}
}
