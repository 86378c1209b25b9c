using System;
using MyInventory.Model;

namespace MyInventory.Sources.Grid
{
	/// <summary>
	/// Download policy that allows only items created by the policy's account. StaticId gives its
	/// fixed Id without needing an instance.
	/// </summary>
	public class RestrictedSecondlifePolicy: IDownloadPolicy
	{
        public static readonly Guid StaticId = new Guid("7414bb3a-04fc-484c-84bb-0d2e77081be9");

		public RestrictedSecondlifePolicy ()
		{
		}
		public Account Account { get; set; }

		public bool IsDownloadAllowed (Item item)
		{
            // CreatorId is a string parsed as a Guid, so a value not in Guid format throws
            // FormatException before the comparison.
            return new Guid(item.CreatorId) == this.Account.AvatarId;
		}

		public bool OverwriteExistingAssets { get; set; }

        public string Name
        {
            get { return "Lindenlab restrictive"; }
        }

        public Guid Id
        {
            get { return StaticId; }
        }
	}
}
