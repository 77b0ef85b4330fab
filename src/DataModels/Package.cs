using System.Collections.Generic;

namespace CalvaTo.DataModels
{
    /// <summary>
    /// A parcel code read in free scanning: when it was read, the label photo of an unknown
    /// parcel, and what the backend told of it.
    /// </summary>
    public partial class Package
    {
        public string PackageIdentity { get; set; }
        public string DateTimeScanned { get; set; }
        public bool AutographNecessary { get; set; }

        /// <summary>
        /// Label photos; only the first is sent.
        /// </summary>
        public List<RequestModelPackageStatus.Image> images { get; set; }

        public bool InfoFetched { get; set; }
        public bool Invalid { get; set; }
        public bool WasEdited { get; set; }
        public ResponseModelPackageStatus.JsonPackagePlanOrderInfo FetchedInfo { get; set; }
        public BackendManager.ResponseModelGetUnitLoad ULFetchedInfo { get; set; }

        public bool OrderExists => FetchedInfo?.OrderDoesExist ?? false;

        /// <summary>
        /// A parcel without an order is reported with a label photo.
        /// </summary>
        public bool UnknownReported => !OrderExists && images != null && images.Count > 0;
        public bool UnknownUnreported => InfoFetched && !Invalid && !OrderExists && !UnknownReported;

        public static Package GetPackage(string packageIdentity, string dateTimeScanned)
        {
            return new Package { PackageIdentity = packageIdentity, DateTimeScanned = dateTimeScanned };
        }

        /// <summary>
        /// A reported parcel: read now, with the label photo and the driver's text; its info (no
        /// order) is known, so it counts as fetched.
        /// </summary>
        public static Package GetPackage(string packageIdentity, string description, string base64Image, string contentType)
        {
            var pkg = GetPackage(packageIdentity, Utils.GetDateNow());
            pkg.InfoFetched = true;
            pkg.images = new List<RequestModelPackageStatus.Image>
            {
                new RequestModelPackageStatus.Image
                {
                    description = description,
                    imageData = new RequestModelPackageStatus.ImageData
                    {
                        Base64 = base64Image,
                        h = new RequestModelPackageStatus.H { ContentType = contentType }
                    }
                }
            };
            return pkg;
        }
    }
}
