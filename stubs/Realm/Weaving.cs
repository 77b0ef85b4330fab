// Replacement for Realm .NET's helper interface of woven classes (RealmCustomerAcknowledgement).
namespace Realms.Weaving
{
    public interface IRealmObjectHelper
    {
        /// <summary>
        /// Called once the object is managed: writes its own field values through its properties.
        /// </summary>
        void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults);

        /// <summary>
        /// Called before the object is managed, while its key still sits in its own field.
        /// </summary>
        bool TryGetPrimaryKeyValue(RealmObject instance, out object value);
    }
}
