/*
 * Stores a customer's signature acknowledgement as a Realm object: an ID, sign time, signature
 * content type, base64 signature image, signer name and an optional exception acknowledgement.
 * Each property reads and writes its private field while the object is unmanaged, raising a change
 * notification on each write. Once the object is managed, the property goes through Realm's
 * GetValue and SetValue instead. The nested helper lets Realm create instances, push field values
 * into the database and read the ID as the primary key.
 */
using System;
using Realms;
using Realms.Weaving;

namespace CalvaTo
{
    [global::Realms.PreserveAttribute(AllMembers = true)]
    [global::Realms.WovenAttribute(typeof(RealmCustomerAcknowledgement.RealmHelper))]
    public class RealmCustomerAcknowledgement : global::Realms.RealmObject
    {
        /// <summary>
        /// Every new instance starts with a fresh GUID string, so objects built without setting ID
        /// still get distinct keys.
        /// </summary>
        private string id = global::System.Guid.NewGuid().ToString();

        [global::Realms.PrimaryKeyAttribute]
        [global::Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string ID { get => IsManaged ? (string)GetValue("ID") : this.id; set { if (!IsManaged) { this.id = value; RaisePropertyChanged("ID"); } else { SetValueUnique("ID", value); } } }

        private string signTime;

        [global::Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string SignTime { get => IsManaged ? (string)GetValue("SignTime") : this.signTime; set { if (!IsManaged) { this.signTime = value; RaisePropertyChanged("SignTime"); } else { SetValue("SignTime", value); } } }

        private string signatureContentType;

        [global::Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string SignatureContentType { get => IsManaged ? (string)GetValue("SignatureContentType") : this.signatureContentType; set { if (!IsManaged) { this.signatureContentType = value; RaisePropertyChanged("SignatureContentType"); } else { SetValue("SignatureContentType", value); } } }

        private string signatureImageAsBase64String;

        [global::Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string SignatureImageAsBase64String { get => IsManaged ? (string)GetValue("SignatureImageAsBase64String") : this.signatureImageAsBase64String; set { if (!IsManaged) { this.signatureImageAsBase64String = value; RaisePropertyChanged("SignatureImageAsBase64String"); } else { SetValue("SignatureImageAsBase64String", value); } } }

        private string signerName;

        [global::Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public string SignerName { get => IsManaged ? (string)GetValue("SignerName") : this.signerName; set { if (!IsManaged) { this.signerName = value; RaisePropertyChanged("SignerName"); } else { SetValue("SignerName", value); } } }

        /// <summary>
        /// Nullable, so it holds three states: true, false, or null for not answered.
        /// </summary>
        private bool? exceptionAck;

        [global::Realms.PreserveAttribute]
        [global::Realms.WovenPropertyAttribute]
        public bool? ExceptionAck { get => IsManaged ? (bool?)GetValue("ExceptionAck") : this.exceptionAck; set { if (!IsManaged) { this.exceptionAck = value; RaisePropertyChanged("ExceptionAck"); } else { SetValue("ExceptionAck", value); } } }

        /// <summary>
        /// The body is empty, so the only set-up is the GUID assigned by the id field initializer.
        /// </summary>
        [global::Realms.PreserveAttribute]
        public RealmCustomerAcknowledgement()
        {
        }

        private class RealmHelper : global::Realms.Weaving.IRealmObjectHelper
        {
            public global::Realms.RealmObjectBase CreateInstance()
            {
                // The returned object is unmanaged and already carries its own new GUID ID.
                return new global::CalvaTo.RealmCustomerAcknowledgement();
            }

            [global::Realms.PreserveAttribute]
            public void CopyToRealm(global::Realms.RealmObjectBase instance, bool update, bool skipDefaults)
            {
                // Each assignment below takes a private field and writes it through its property.
                // This only reaches the database when IsManaged is true; on an unmanaged object
                // the setter just writes the field back to itself.
                var typedInstance = (global::CalvaTo.RealmCustomerAcknowledgement)instance;
                // With skipDefaults true, null strings are not written. For example, a null
                // signTime then leaves the stored SignTime as it is.
                if (!skipDefaults || typedInstance.signTime != null) { typedInstance.SignTime = typedInstance.signTime; }
                if (!skipDefaults || typedInstance.signatureContentType != null) { typedInstance.SignatureContentType = typedInstance.signatureContentType; }
                if (!skipDefaults || typedInstance.signatureImageAsBase64String != null) { typedInstance.SignatureImageAsBase64String = typedInstance.signatureImageAsBase64String; }
                if (!skipDefaults || typedInstance.signerName != null) { typedInstance.SignerName = typedInstance.signerName; }
                // ExceptionAck has no skipDefaults check, so it is written every time, null
                // included.
                typedInstance.ExceptionAck = typedInstance.exceptionAck;
            }

            [global::Realms.PreserveAttribute]
            public bool TryGetPrimaryKeyValue(global::Realms.RealmObject instance, out object value)
            {
                var typedInstance = (global::CalvaTo.RealmCustomerAcknowledgement)instance;
                // Returns true unconditionally and does not check the ID for null.
                value = typedInstance.ID;
                return true;
            }

            [global::Realms.PreserveAttribute]
            public RealmHelper()
            {
            }
        }
    }
}
