/*
 * Holds the app's fixed configuration: backend connection flags and defaults, relative API paths
 * (some with string.Format placeholders), preference keys, bundled route file paths, logout
 * timing, wizard action codes and flags, scan target names and barcode patterns. Most values are
 * const or static readonly; the wizard Boolean fields and lastClickTime are mutable statics shared
 * across the app.
 */
using System;

namespace CalvaTo.utils
{
	public class Constants
	{

////////////////////////////////////////////////////
/// Backend settings
		public const bool UseWebProxyProduction = true;
		/// <summary>
		/// Being const, these values are compiled into every caller, so changing one needs the
		/// callers rebuilt.
		/// </summary>
		public const bool UseWebProxyTesting = false;
		public const string AuthenticationDefaultAddress = "";
		public const string AppServerDefaultAddress = "api.delivery-backend.example";
		public const string ServerAddressDefaultSuffix = ""; 

        public const string ApiBaseUrl = @"apika/v3";
		public const bool UseHttps = true;

////////////////////////////////////////////////////
/// Backend paths, after the /mob/ base address
        public static readonly string actionGetRoutes = "routes";
        /// <summary>
        /// Paths are relative, and placeholders are filled with string.Format; for example,
        /// actionRouteStatusFormat with R1 gives routes/R1/status.
        /// </summary>
        public static readonly string actionRoutesAck = "routes/ack";
        public static readonly string actionRouteStatusFormat = "routes/{0}/status";
        public static readonly string actionRouteVisitFormat = "routes/{0}/visits";
        public static readonly string actionForgetRoutes = "routes/forget";
        public static readonly string actionRepublishRoutes = "routes/republish";
        public static readonly string actionPollFormat = "poll?appType={0}";
        public static readonly string actionPollAck = "poll/ack";
        public static readonly string actionGetMessageFormat = "messages/{0}";
        public static readonly string actionParcelStatusForDriver = "parcels/statusForDriver";
        public static readonly string actionParcelStatus = "parcels/status";
        public static readonly string actionAttachNewUnitLoadToRouteChain = "routeChains/attachNewUnitLoad";
        public static readonly string actionAttachParcel = "unitLoads/attachParcel";
        public static readonly string actionDetachParcel = "unitLoads/detachParcel";
        public static readonly string actionGetParcel = "parcels/{0}";
        /// <summary>
        /// Two placeholders: {0} goes into the parcels path and {1} is the terminal place id.
        /// </summary>
        public static readonly string actionGetParcel4StatusRead = "parcels/{0}?terminalPlaceId={1}";
        public static readonly string actionGetUnitLoad = "unitLoads/{0}";
        public static readonly string actionNewUnitLoad = "unitLoads/new";
        public static readonly string activateUnitLoad = "unitLoads/activate";
        public static readonly string actionRemoveUnitLoad = "unitLoads/remove";
        public static readonly string actionGetPlacesFormat = "places?context={0}";
        public static readonly string actionGetRouteChains = "routeChains";
        public static readonly string actionGetPackageTypes = "packageTypes";
        public static readonly string actionGetConstantRoutes = "constantRoutes";
        public static readonly string actionGetSittings = "sittings?terminalPlaceId={0}";
        public static readonly string actionPostParcelProperties2 = "parcels/{0}/properties";
		
////////////////////////////////////////////////////
/// Shared preferences constants 
        public static readonly string PreferenceLogin = "PreferenceLogin";
        /// <summary>
        /// These strings are the keys under which preferences are stored and read.
        /// </summary>
        public static readonly string PreferenceBackend = "PreferenceBackend";
        public static readonly string PreferenceDeliveryPackage = "PreferenceDeliveryPackage";
        public static readonly string PreferenceDeliveryUnitLoad = "PreferenceDeliveryUnitLoad";
        public static readonly string PreferencePickupPackage = "PreferencePickupPackage";
        public static readonly string PreferencePickupUnitLoad = "PreferencePickupUnitLoad";
		
		public static readonly string Credentials = "Credentials";
		
        public static readonly string Username = "Username";
        public static readonly string Password = "Password";
        public static readonly string Logout = "Logout";

////////////////////////////////////////////////////
/// Routes for publishing (e.g. in-house presentations) 
		public static readonly string Route_1_AtIthaSortinoHervanta = @"Content/routes/Reitti_1_uusi.json";
		/// <summary>
		/// Relative paths of route JSON files bundled with the app.
		/// </summary>
		public static readonly string Route_2_InOlariSornaistenpuistikko = @"Content/routes/Reitti_2.json";
		public static readonly string Route_3_InOlariSornaistenpuistikko = @"Content/routes/Reitti_3.json";

        /// <summary>
        /// Minutes are kept as a string and hours as an int, so the two are not interchangeable;
        /// LogoutAutomaticallyByTimer logs the hours value.
        /// </summary>
        public static readonly string LogoutTimeIfDriverAppNotUsedMinutes = "100";
        public static readonly int LogoutTimeInHoursIfDriverAppNotUsed = 12;
////////////////////////////////////////////////////
/// The wizard
        // Action codes for the setup "wizard"
        public static readonly int REQUEST_NONE = 0;
        /// <summary>
        /// Codes 4325 to 4344 run consecutively, with 4111 apart, and all of them are distinct.
        /// </summary>
        public static readonly int SHOW_SETUP_WIZARD = 4325;
        public static readonly int SETUP_DELIVERY_AND_DROP = 4326;
        public static readonly int SETUP_FEEDBACK = 4327;
        public static readonly int PROBLEM_BECAUSE_RECIPIENT = 4328;
        public static readonly int PROBLEM_BOTH_BECAUSE = 4329;
        public static readonly int PROBLEM_BECAUSE_ROUTE = 4330;
        public static readonly int PROBLEM_NO_ONE_AT_HOME = 4331;
        public static readonly int PROBLEM_PREMISES_CLOSED = 4332;
        public static readonly int PROBLEM_NO_NAME_ON_MAIL_BOX = 4333;
        public static readonly int PROBLEM_TIME_CURRENTLY_UNMAINTAINED_ROUTE = 4334;
        public static readonly int PROBLEM_ROUTE_OVERLOADED = 4335;
        public static readonly int PROBLEM_BREAK = 4336;
        public static readonly int PROBLEM_ROUTE_NOT_FOUND = 4337;
        public static readonly int PROBLEM_WRONG_INFORMATION_ON_SHIPPING = 4338;
        public static readonly int PROBLEM_OTHER = 4339;

        public static readonly int SHOW_PLACE_AND_HOW_PICK = 4340;
        public static readonly int SHOW_PICK_FEEDBACK = 4341;
        public static readonly int PROBLEM_NO_NAME_ON_MAIL_BOX_GPS = 4342;

        public static readonly int FREE_READING_MODE_DELIVERY = 4343;
        public static readonly int FREE_READING_MODE_PICK = 4344;

        public static readonly int SHOW_SELECT_PAIR_DIALOG = 4111;
        // Setup wizard booleans
        public static Boolean setupWizardOnUse = false;
        /// <summary>
        /// Mutable statics shared by all code that reads them, with no synchronization.
        /// </summary>
        public static Boolean setupDeliveryAndDrop = true;
        public static Boolean setupFeedback = false;
        public static Boolean setupDisplayFeedbackLayout = false;
        public static Boolean setupFeedbackSelected = false;
        public static long lastClickTime = 0;
////////////////////////////////////////////////////
/// PackageInfoFragment & barcoding
		
		public static readonly string ScanTarget_DELIVERED = "ScanTarget_Delivered";
        public static readonly string ScanTarget_GROUND_LOADING = "ScanTarget_DELIVERED";
        public static readonly string ScanTarget_DELIVERY_LOADING = "ScanTarget_DELIVERED";
        public static readonly string ScanTarget_RETURN_PICKUP = "ScanTarget_Return_Pickup";
        public static readonly string ScanTarget_UNLOAD_TO_TERMINAL = "ScanTarget_UNLOAD_TO_TERMINAL";
        
		/// <summary>
		/// For example, AB123456CD matches. The pattern has no anchors, so Regex.IsMatch also finds
		/// it inside a longer string.
		/// </summary>
		public static readonly string VIIVAKOODI_PATTERN = @"[A-Z]{2}[0-9]{6,}[A-Z]{2}";  // 2 uppercase + (6-n) numbers + 2 uppercase

        /// <summary>
        /// Unanchored alternation tried left to right: two letters, six or more digits and two
        /// letters; six or more digits alone; and further digit, letter and hyphen forms. Because
        /// [0-9]{6,} stands alone, any text with six digits in a row matches, such as 123456.
        /// </summary>
        public static readonly string RibPattern = @"[A-Z]{2}[0-9]{6,}[A-Z]{2}|[0-9]{6,}|[0-9]{6,}[A-Z]{2}|[0-9]{6,}[0-9-_]{5,}|954[1-6]{1}[0-9]{11}|EP[0-9]{11}FI|[0-9]{1,7}\-[0-9]{1,8}";

		/// <summary>
		/// Anchored at both ends, so only the whole string matches; the id after the query
		/// parameter is two uppercase letters, then digits, then two uppercase letters.
		/// </summary>
		public static readonly string QrCodePattern = @"^http://(www\.)?parcel-link\.example/p/\?i=[A-Z]{2}[0-9]+[A-Z]{2}$";
		/// <summary>
		/// A 0, then six or more digits, then two uppercase letters, as in 0123456AB. The pattern
		/// is unanchored, so it can be found inside a longer string.
		/// </summary>
		public static readonly string QrPkgId = @"0[0-9]{6,}[A-Z]{2}";

		/// <summary>
		/// Values for the scanning configuration setting.
		/// </summary>
		public enum AppScanningConf { MobileVision, Cam2MLKit, Zebra }
 }
}
