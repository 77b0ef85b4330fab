using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CalvaTo.Managers
{
    /// <summary>
    /// A screen that gathers an exception's data: the codes it is for, photos and a signature.
    /// ExceptionManager takes the photo and the signature for it.
    /// </summary>
    public interface IExceptionDataUser
    {
        /// <summary>
        /// A list that tells its owner of each change (add, add range, remove, clear), so the owner
        /// can keep a copy in step.
        /// </summary>
        public class EFBList<T> : List<T>
        {
            private readonly Action<T> onAdd;
            private readonly Action<List<T>> onAddRange;
            private readonly Action<T> onRemove;
            private readonly Action onClear;

            public EFBList(Action<T> onAdd, Action<List<T>> onAddRange, Action<T> onRemove, Action onClear)
            {
                this.onAdd = onAdd;
                this.onAddRange = onAddRange;
                this.onRemove = onRemove;
                this.onClear = onClear;
            }

            public new void Add(T item)
            {
                base.Add(item);
                onAdd?.Invoke(item);
            }

            public new void AddRange(IEnumerable<T> items)
            {
                var lst = items.ToList();
                base.AddRange(lst);
                onAddRange?.Invoke(lst);
            }

            /// <summary>
            /// Adds those not in the list yet, each once.
            /// </summary>
            public void AddRangeDistinct(IEnumerable<T> items)
            {
                AddRange(items.Distinct().Where(i => !Contains(i)).ToList());
            }

            public new bool Remove(T item)
            {
                bool removed = base.Remove(item);
                if (removed)
                {
                    onRemove?.Invoke(item);
                }
                return removed;
            }

            public new void Clear()
            {
                base.Clear();
                onClear?.Invoke();
            }
        }

        /// <summary>
        /// An exception type: its code and texts, where it may be used (visit, pick-up, delivery,
        /// parcel) and what it needs (text, photo, terminal, signature).
        /// </summary>
        public class SubException
        {
            [JsonProperty("code")]
            public string Code { get; set; }
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("intro")]
            public string Intro { get; set; }
            [JsonProperty("forRouteVisit")]
            public bool ForRouteVisit { get; set; }
            [JsonProperty("forPick")]
            public bool ForPick { get; set; }
            [JsonProperty("forDrop")]
            public bool ForDrop { get; set; }
            [JsonProperty("forParcel")]
            public bool ForParcel { get; set; }
            [JsonProperty("requiresFreeText")]
            public bool RequiresFreeText { get; set; }
            [JsonProperty("requiresPhoto")]
            public bool RequiresPhoto { get; set; }
            [JsonProperty("requiresTerminal")]
            public bool RequiresTerminal { get; set; }
            [JsonProperty("requiresSignature")]
            public bool RequiresSignature { get; set; }
            [JsonProperty("generatesDeliveryAcknowledgement")]
            public bool GeneratesDeliveryAcknowledgement { get; set; }
            /// <summary>
            /// The exception cancels the parcel's unloading scan.
            /// </summary>
            [JsonProperty("rejectScan")]
            public bool RejectScan { get; set; }

            public override string ToString() => Title;
        }

        void AddCapturedImg(string code, Java.IO.File file);
        void SignatureAdded();
        Android.App.Activity GetActivity();

        void CapturedImgAddExtend(Java.IO.File file);
        void CapturedImgRemoveExtend(Java.IO.File file);
        void CapturedImgClearExtend();
        void CapturedImgAddRangeExtend(List<Java.IO.File> lst);
        void CapturedBarcodeAddExtend(string bc);
        void CapturedBarcodeRemoveExtend(string bc);
        void CapturedBarcodeClearExtend();
        void CapturedBarcodeAddRangeExtend(List<string> lst);

        /// <summary>
        /// The code the photo being taken is for.
        /// </summary>
        string CurrentImageBarcode { get; set; }
        SubException SubExcept { get; set; }
        EFBList<string> Barcodes { get; set; }
        EFBList<Java.IO.File> CapturedImages { get; set; }
        string nameClarification { get; set; }
        string contentType { get; set; }
        string autographDataAsBase64String { get; set; }
        /// <summary>
        /// Codes the signature screen took off the list.
        /// </summary>
        List<string> RemovedIdents { get; set; }
    }
}
