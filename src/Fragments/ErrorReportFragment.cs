/*
 * Collects an error report in a dialog: the chosen app, a function, an event time, a description
 * and file attachments, and sends it as an email through Utils.SendLogViaEmail. The attachment
 * list is static, so every instance and the row view holders share it. Current points at the last
 * created instance, which camera callbacks and row remove buttons use. Log files for the selected
 * day are re-attached on each resume and after each time pick, and they cannot be removed by the
 * user. Picked or captured images are added only while the total size stays within 5,000,000
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Adapters;
using CalvaTo.utils;
using Object = Java.Lang.Object;
using Result = Android.App.Result;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// A frameless, titleless dialog fragment; the views are looked up in OnCreateView and the rest
    /// of the state lives in static members shared between instances.
    /// </summary>
    class ErrorReportFragment : DialogFragment
    {
        public ScrollView ScrollView1 { get; set; }

        public TextView TextViewTitle { get; set; }
        public TextView AppTitle { get; set; }
        public Spinner AppSpinner { get; set; }

        public TextView FunctionTitle { get; set; }
        public EditText Function { get; set; }

        public TextView EventTimeTitle { get; set; }
        public EditText ErrorTime { get; set; }        

        public TextView DescriptionTitle { get; set; }
        public EditText Description { get; set; }

        public TextView AttachmentTitle { get; set; }
        public Button BtnTakePhoto { get; set; }
        public Button BtnAddPhoto { get; set; }
        public RecyclerView RecycleView { get; set; }

        public Button BtnReady { get; set; }

        /// <summary>
        /// Called from a row's minus button through Current; the refresh is posted to the active
        /// activity's UI thread.
        /// </summary>
        public void Remove(AttachmentItem item)
        {
            Attachments.Remove(item);
            Utils.GetActiveActivity().RunOnUiThread(() => Adapter.NotifyDataSetChanged());
        }

        public GenericAdapter<AttachmentItem, ImageViewHolder> Adapter { get; set; }

        /// <summary>
        /// Static and shared by all instances, and the adapter wraps this same list object, so code
        /// adds to it or clears it instead of replacing it.
        /// </summary>
        public static List<AttachmentItem> Attachments { get; set; }

        /// <summary>
        /// Set to now when the view is created and changed by the date and time pickers;
        /// CatchLogFiles uses its date to choose which log files to attach.
        /// </summary>
        public DateTime? SelectedDT { get; private set; }

        /// <summary>
        /// Holds the date chosen in the first picker until the time picker's callback combines it
        /// with the time.
        /// </summary>
        public static DatePickerDialog.DateSetEventArgs DateSetEventArgs { get; set; }
        public static TimePickerDialog.TimeSetEventArgs TimeSetEventArgs  { get; set; }

        /// <summary>
        /// Log files and camera photos have no AndNetUri, while images picked from a content
        /// provider keep it; BtnSend_Click uses this to decide how each item is sent. FileInfo must
        /// be a FileInfo, because the size check casts it.
        /// </summary>
        public class AttachmentItem 
        {
            public string Path { get; set; }
            public IParcelable Parcelable { get; set; }
            public string Name { get; set; }
            public Android.Net.Uri Uri { get; set; }
            public FileSystemInfo FileInfo { get; internal set; }
            public Android.Net.Uri AndNetUri { get; internal set; }
            public bool Removable { get; set; } = true;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);           
            SetStyle(StyleNoFrame, StyleNoTitle);
            // Set here so the static image capture callback and the row view holders reach the
            // newest instance.
            Current = this;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.error_report_layout, container, false);

            ScrollView1 = view.FindViewById<ScrollView>(Resource.Id.scrollView1);

            TextViewTitle = view.FindViewById<TextView>(Resource.Id.txtViewTitle);

            AppTitle = view.FindViewById<TextView>(Resource.Id.txtv_app_title);
            AppSpinner = view.FindViewById<Spinner>(Resource.Id.spinner_app);

            FunctionTitle = view.FindViewById<TextView>(Resource.Id.txtv_funktio_title);
            Function = view.FindViewById<EditText>(Resource.Id.txtv_funktio);

            EventTimeTitle = view.FindViewById<TextView>(Resource.Id.txtv_aika_title);
            ErrorTime = view.FindViewById<EditText>(Resource.Id.txtv_aika);            

            DescriptionTitle = view.FindViewById<TextView>(Resource.Id.txtv_kuvaus_title);
            Description = view.FindViewById<EditText>(Resource.Id.txtv_kuvaus);

            AttachmentTitle = view.FindViewById<TextView>(Resource.Id.txtv_attachment_title);
            BtnTakePhoto = view.FindViewById<Button>(Resource.Id.btn_add_pics);
            BtnAddPhoto = view.FindViewById<Button>(Resource.Id.btn_add_file);
            RecycleView = view.FindViewById<RecyclerView>(Resource.Id.rview_imgs);

            BtnReady = view.FindViewById<Button>(Resource.Id.btn_svaa);

            // The list must exist before InitAdapter, because the adapter wraps it.
            if (ErrorReportFragment.Attachments == null)
            {
                ErrorReportFragment.Attachments = new List<ErrorReportFragment.AttachmentItem>();                
            }

            var layoutManager = new LinearLayoutManager(Activity);
            RecycleView.SetLayoutManager(layoutManager);

            // The adapter needs RecycleView, so it is set up after the lookups above.
            InitAdapter();

            DescriptionTitle.Click += DescriptionTitle_Click;

            InitAppSpinner();

            // Must run before anything reads SelectedDT, so the first CatchLogFiles in OnResume
            // finds the current day.
            InitErrorTime();

            SetupImgCapture();

            BtnReady.Click += BtnSend_Click;
            return view;
        }

        private void BtnSend_Click(object? sender, EventArgs e)
        {
            // Sending is blocked until both Function and Description hold text.
            if (!CheckInputs())
                return;
            // The body holds the time, function, chosen app and description, each separated by a
            // blank line.
            string content = $"{ErrorTime.Text}\n\n{Function.Text}\n\n{AppSpinner.SelectedItem.ToString()}\n\n{Description.Text}";

            // The attachments are split in two: items without a content Uri (log files and camera
            // photos) are passed as files, and picked images are passed as name and Uri pairs.
            // Item1 of the result tells whether the send worked, and Item2 carries the error whose
            // message is shown.
            var logInfo = Utils.SendLogViaEmail(new List<string> { "rahtituki@vendor.example" },
                        new List<string> { "kuljetustuotanto@customer.example" },                        
                        "Log file from Brarolix application.", content,
                        Attachments.Where(a => a.AndNetUri == null).Select(a => (FileInfo)a.FileInfo).ToList(),
                        Attachments.Where(a => a.AndNetUri != null).Select(a => (a.Name, a.AndNetUri)).ToList());            
            if (logInfo.Item1)
            {
                Dismiss();
            }
            else
            {
                Utils.ShowAlert("Virhe lähetyksessä " + logInfo.Item2?.Message);
            }

            // The fields are cleared three seconds later, only when sending worked; a failed
            // send keeps the typed text.
            if (logInfo.Item1)
            _ = Task.Run(async () => 
            {                
                await Task.Delay(3000);
                Utils.GetActiveActivity().RunOnUiThread(() => ClearInput());
            });
        }

        /// <summary>
        /// Checks Function first, so only one alert is shown even when both fields are empty.
        /// </summary>
        private bool CheckInputs()
        {
            if (string.IsNullOrWhiteSpace(Function.Text))
            {
                Utils.ShowAlert("Syötä ensin toiminto");
                return false;
            }
            if (string.IsNullOrWhiteSpace(Description.Text))
            {
                Utils.ShowAlert("Syötä ensin kuvaus");
                return false;
            }

            return true;
        }

        private void CatchLogFiles()
        {
            // For a selected day 5 in month 3, the names are "Log_YYYY-03-05.log" and
            // "Log_YYYY-03-05_previous.log", with the year written in full; the time of day is
            // ignored.
            DateTime targetDt = (SelectedDT ?? DateTime.Now).Date;
            string a1 = $"Log_{targetDt.Year}-{targetDt.Month.ToString("D2")}-{targetDt.Day.ToString("D2")}.log";
            string a2 = $"Log_{targetDt.Year}-{targetDt.Month.ToString("D2")}-{targetDt.Day.ToString("D2")}_previous.log";
            // Only the second element of the result, the file entries of the documents folder, is
            // scanned.
            var data = Utils.GetFilesFromFolder(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments));            
            var files = new List<FileSystemInfo>();
            foreach (var f in data.Item2)
            {
                if (f.Name == a1 || f.Name == a2)
                {
                    files.Add(f);
                }
            }

            if (ErrorReportFragment.Attachments == null)
            {
                ErrorReportFragment.Attachments = new List<ErrorReportFragment.AttachmentItem>();
            }

            // Every attachment whose name ends in ".log" is dropped first, including a picked file
            // with that ending, so that changing the day swaps the log files instead of adding to
            // them.
            foreach (var a in Attachments.Where(ai => ai.Name.EndsWith(".log")).ToList())
            {
                ErrorReportFragment.Attachments.Remove(a);
            }

            foreach (var f in files)
            {
                // Log files are marked not removable, which hides their minus button in Bind.
                var ai = new AttachmentItem
                { Name = f.Name, Removable = false, FileInfo = f };
                ErrorReportFragment.Attachments.Add(ai);
            }            

            // The null check covers a call made before InitAdapter has run.
            Adapter?.NotifyDataSetChanged();
        }

        private void DescriptionTitle_Click(object? sender, EventArgs e)
        {
            Utils.ShowAlert("Syötä kuvaus häiriöstä. Minkä toiminnon yhteydessä häiriö tapahtui.");
        }

        /// <summary>
        /// Runs on every view creation, so the click handlers are attached to the buttons of each
        /// new view.
        /// </summary>
        void SetupImgCapture()
        {
            if (ImgCap == null)
            {
                // Created only once and kept static; photos go to the Current fragment instance,
                // while the button is hooked again on every view creation.
                ImgCap = new ImageCapture(f => Current.AddImage(f), RoutesActivity.ErrorReportImageCaptureRequestCode);
            }
            BtnTakePhoto.Click += ImgCap.TakePhoto;
            BtnAddPhoto.Click += AddImage;
        }

        /// <summary>
        /// Passes the camera result on to the shared ImageCapture, which then calls
        /// Current.AddImage with the file.
        /// </summary>
        internal void HandleImageCaptureResult(int requestCode, Result resultCode, Intent data)
        {
            // For taking an image           
            ImgCap.HandleImageCaptureResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Takes the result of the picker opened by AddImage; a cancelled pick or missing data adds
        /// nothing.
        /// </summary>
        internal void HandleImageAddResult(int requestCode, Result resultCode, Intent data)
        {
            // For adding an image       
            if (resultCode == Result.Ok && data is Intent intent)
            {
                var att = new AttachmentItem { Uri = data.Data };

                // The provider is queried for the display name and, where it has one, a file path
                // column.
                var returnCursor = Activity.ContentResolver.Query(data.Data, null, null, null, null);
                if (returnCursor != null && returnCursor.MoveToFirst())
                {
                    var nameIndex = returnCursor.GetColumnIndex(OpenableColumns.DisplayName);
                    var dataIndex = returnCursor.GetColumnIndex("_data");
                    // Some providers give no _data column or no real file there; then the content
                    // is copied to a cache file, and the size check later reads that file.
                    var path = dataIndex != -1 ? returnCursor.GetString(dataIndex) : data.Data.Path;
                    if (path == null || !System.IO.File.Exists(path)) path = CopyToCache(data.Data);
                    // A null display name falls back to "NonameFile".
                    var name = returnCursor.GetString(nameIndex);
                    att.Name = name ?? "NonameFile";
                    att.Path = path;
                    att.FileInfo = new System.IO.FileInfo(path);
                    att.AndNetUri = data.Data;
                    try
                    {
                        // A failure to open the file descriptor is only logged; the attachment is
                        // still added.
                        att.Parcelable = Utils.GetActiveActivity().ContentResolver?.OpenFile(data.Data, "r", null);
                    }
                    catch (Exception ex)
                    {
                        Utils.Log(ex);
                    }
                }
                else
                {
                    // With no cursor row, the name comes from the Uri's last path segment and the
                    // content is always copied to the cache.
                    att.Name = data.Data.LastPathSegment;
                    att.FileInfo = new System.IO.FileInfo(CopyToCache(data.Data));
                    att.AndNetUri = data.Data;
                }

                if (CheckSizeLimitExceeded(att)) return;

                Attachments.Add(att);
                Adapter.NotifyDataSetChanged();

                returnCursor?.Close();
            }
        }

        private string CopyToCache(Android.Net.Uri uri)
        {
            // The cache file is named with a new GUID and has no extension; the attachment keeps
            // the display name separately.
            var target = System.IO.Path.Combine(Activity.CacheDir.AbsolutePath, Guid.NewGuid().ToString());
            using (var input = Activity.ContentResolver.OpenInputStream(uri))
            using (var output = System.IO.File.Create(target))
            {
                input.CopyTo(output);
            }
            return target;
        }

        /// <summary>
        /// The new file counts together with every current attachment, log files included:
        /// 4,200,000 bytes already attached plus a 900,000 byte image gives 5,100,000, which is
        /// over 5,000,000, so the image is refused with a long toast.
        /// </summary>
        private bool CheckSizeLimitExceeded(AttachmentItem attachmentItem)
        {
            long existingSize = GetCurrentAttachmentsSize();
            if (((FileInfo)attachmentItem.FileInfo).Length + existingSize > 5_000_000)
            {
                Toast.MakeText(Utils.GetActiveActivity(), "Liitteiden koko ylittää enimmäisrajan, 5 MB, kuvaa ei liitetty", ToastLength.Long).Show();
                return true;
            }

            return false;
        }

        private long GetCurrentAttachmentsSize()
        {
            return Attachments.Select(a => ((FileInfo)a.FileInfo).Length).Sum();
        }
        
        /// <summary>
        /// Opens a picker for openable images; the result comes back with the add-image request
        /// code to HandleImageAddResult. When no app can handle the intent, nothing happens.
        /// </summary>
        private void AddImage(object? sender, EventArgs e)
        {
            Activity activity = Utils.GetActiveActivity();

            try
            {
                Intent intentPhoto = new Intent(Intent.ActionGetContent);
                intentPhoto.AddCategory(Intent.CategoryOpenable);

                intentPhoto.SetType("image/*");             

                if (intentPhoto.ResolveActivity(Activity.PackageManager) != null)
                {
                    activity.StartActivityForResult(intentPhoto, RoutesActivity.ErrorReportAddImageRequestCode);                    
                }
            }
            catch (Exception ex)
            {
                Utils.ShowAlert(ex.ToString());
                Utils.Log(ex);
            }
        }

        public static ImageCapture ImgCap { get; set; }

        public static ErrorReportFragment Current { get; private set; }

        /// <summary>
        /// The camera callback: it takes the captured file by path, and the photo is attached only
        /// if the size limit allows it.
        /// </summary>
        void AddImage(Java.IO.File MImageFile)
        {
            if (ErrorReportFragment.Attachments == null)
            {
                ErrorReportFragment.Attachments = new List<ErrorReportFragment.AttachmentItem>();
            }

            var ai = new AttachmentItem { Path = MImageFile.Path, Name = MImageFile.Name,
                FileInfo = new FileInfo(MImageFile.Path)
            };
            if (CheckSizeLimitExceeded(ai)) return;
            ErrorReportFragment.Attachments.Add(ai);
            this.Adapter.NotifyDataSetChanged();
        }

        void InitErrorTime()
        {            
            this.SelectedDT = DateTime.Now;
            ErrorTime.Text = Utils.DateTime2String2(this.SelectedDT);
            ErrorTime.Click += ErrorTime_Click;
        }

        /// <summary>
        /// Shows a date picker and then a time picker. Android date pickers count months from 0, so
        /// the initial month is one less and the chosen month gets 1 added: picking March gives
        /// Month 2 and a DateTime month of 3. Seconds are always 0.
        /// </summary>
        void ErrorTime_Click(object? sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            new DatePickerDialog(this.Activity, (s, ea) => 
            {
                DateSetEventArgs = ea;

                new TimePickerDialog(Activity, (a, p) =>
                {
                    TimeSetEventArgs = p;
                    this.SelectedDT = new DateTime(DateSetEventArgs.Year, DateSetEventArgs.Month + 1, DateSetEventArgs.DayOfMonth, 
                        TimeSetEventArgs.HourOfDay, TimeSetEventArgs.Minute, 0);
                    ErrorTime.Text = Utils.DateTime2String2(this.SelectedDT);      
                    Description.RequestFocus();

                    // The log attachments follow the newly chosen day.
                    CatchLogFiles();
                }, SelectedDT?.Hour ?? now.Hour, SelectedDT?.Minute ?? now.Minute, true).Show();


            }, SelectedDT?.Year ?? now.Year, SelectedDT == null ? now.Month - 1 : (SelectedDT?.Month - 1) ?? 0, SelectedDT?.Day ?? now.Day).Show();            
            
        }

        /// <summary>
        /// The two entries are chosen by the active activity type: index 0 for RoutesActivity and
        /// index 1 for TerminalActivity; any other activity keeps the spinner's default. The
        /// spinner stays enabled only when both preferences read true.
        /// </summary>
        void InitAppSpinner()
        {
            bool isDriver = false;
            bool isTermUser = false;
            ReadPrefs(out isDriver, out isTermUser);                        

            var activity = Utils.GetActiveActivity();
            var allApps = new List<string> { "Kuljettaja", "Terminaali" };

            ArrayAdapter arrayAdapter = new ArrayAdapter(activity, Android.Resource.Layout.SimpleListItem1, allApps);
            AppSpinner.Adapter = arrayAdapter;
            if (activity is RoutesActivity)
            {
                AppSpinner.SetSelection(0);
            } 
            else if (activity is TerminalActivity)
            {
                AppSpinner.SetSelection(1);
            }

            if (!isDriver || !isTermUser)
            {
                AppSpinner.Enabled = false;
            }
        }

        /// <summary>
        /// If either value is missing or not "true" or "false", bool.Parse throws and both outputs
        /// become false, even if the first one parsed.
        /// </summary>
        static void ReadPrefs(out bool driver, out bool term)
        {
            var driverString = Utils.GetFromPrefs("isDriver");
            var termString = Utils.GetFromPrefs("isTerminalUser");

            try
            {
                driver = bool.Parse(driverString);
                term = bool.Parse(termString);
            }
            catch (Exception ex)
            {
                driver = false;
                term = false;
                Utils.Log(ex);
            }
        }

        void SetDummyImgs()
        {
            // Replaces the shared list with two entries that have no file info.
            Attachments = new List<AttachmentItem> {
                new AttachmentItem { Name = "1", Path = "p" }, new AttachmentItem { Name = "2", Path = "p" } };
        }

        void InitAdapter()
        {
            // The adapter shows the shared Attachments list itself, so later changes to that list
            // need only a NotifyDataSetChanged.
            Adapter = new GenericAdapter<AttachmentItem, ImageViewHolder>
                (Attachments,
                (viewHolder, item) =>
                {
                    viewHolder.Bind(item);
                },
                (parent, viewType) => new ImageViewHolder(LayoutInflater.From(parent.Context)
                    .Inflate(Resource.Layout.error_image_entry_layout, parent, false)));

            RecycleView.SetAdapter(Adapter);
            Adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// One row per attachment, showing its name and, for removable items, a minus button.
        /// </summary>
        public class ImageViewHolder : RecyclerView.ViewHolder
        {
            public TextView TxtView { get; set; }
            public EditText EditTxt { get; set; }
            public TextView TvPlus { get; set; }
            public ImageButton TvMinus { get; set; }

            public AttachmentItem Item { get; private set; }

            public ImageViewHolder(View view) : base(view)
            {
                TxtView = view.FindViewById<TextView>(Resource.Id.txtview_img);
                EditTxt = view.FindViewById<EditText>(Resource.Id.txtv_aika);
                TvPlus = view.FindViewById<TextView>(Resource.Id.txtv_regstatus_plus);
                TvMinus = view.FindViewById<ImageButton>(Resource.Id.img_btn_minus);
                TvMinus.Click += TvMinus_Click;

                // The row layout's edit text and plus label are hidden, leaving only the name and
                // the minus button.
                EditTxt.Visibility = ViewStates.Gone;
                TvPlus.Visibility = ViewStates.Gone;
                TxtView.Click += TxtView_Click;
            }

            private void TxtView_Click(object? sender, EventArgs e)
            {
                
            }

            private void TvMinus_Click(object? sender, EventArgs e)
            {
                // Uses the item stored by the last Bind, so a recycled row removes the item it
                // currently shows.
                ErrorReportFragment.Current.Remove(this.Item);
            }

            internal void Bind(AttachmentItem item)
            {
                this.Item = item;
                this.TxtView.Text = item.Name;
                this.TvMinus.Visibility = this.Item.Removable ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        public bool clearOnResume { get; set; }
        /// <summary>
        /// Clears nothing now; it sets a flag so the next OnResume clears the input.
        /// </summary>
        internal void Clear()
        {
            clearOnResume = true;
        }
        /// <summary>
        /// Clears every attachment, log files included; OnResume and CatchLogFiles add the day's
        /// logs again. The null checks cover a call made before the view exists.
        /// </summary>
        internal void ClearInput()
        {
            Attachments?.Clear();
            if (Function != null)
            {
                Function.Text = "";
            }
            if (Description != null)
            {
                Description.Text = "";
            }
        }

        /// <summary>
        /// The input is cleared first, and then the log files for SelectedDT are re-attached, so
        /// they are present even after a clear. The flag is reset, so the clear happens only once
        /// per request.
        /// </summary>
        public override void OnResume()
        {
            if (clearOnResume)
            {
                ClearInput();
            }
            CatchLogFiles();            
            clearOnResume = false;
            base.OnResume();
        }
    }
}
