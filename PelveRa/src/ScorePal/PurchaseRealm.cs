/*
 * Persists one in-app purchase record in Realm, keyed by a numeric id. Every property follows the
 * same pattern. Once the object is managed by a realm, reads and writes go through the Realm
 * accessors under the mapped field name. Before that, values live in private backing fields, and
 * the setter raises PropertyChanged itself.
 */
using Plugin.InAppBilling;
using Realms;
using PropertyChanged;

namespace PelveRa.ScorePal
{
    public class PurchaseRealm : RealmObject
    {        
        /// <summary>
        /// The primary key is written with SetValueUnique instead of the SetValue used by the other
        /// properties, so Realm treats it as the object's unique identifier.
        /// </summary>
        [PrimaryKey]
        [MapTo("id")]
        [DoNotNotify]
        public long Id
        {
            // IsManaged decides whether the value comes from the realm's stored field or from the
            // backing field, so a value set before the object is added is read from _Id.
            get => IsManaged ? (long)GetValue("id") : _Id;
            set
            {
                if (!IsManaged)
                {
                    _Id = value;
                    RaisePropertyChanged(nameof(Id));
                }
                else SetValueUnique("id", value);
            }
        }
        private long _Id;
        
        [MapTo("scorepalSynced")]
        [DoNotNotify]
        public long ScorepalSynced
        {
            get => IsManaged ? (long)GetValue("scorepalSynced") : _ScorepalSynced;
            set
            {
                if (!IsManaged)
                {
                    _ScorepalSynced = value;
                    RaisePropertyChanged(nameof(ScorepalSynced));
                }
                else SetValue("scorepalSynced", value);
            }
        }
        private long _ScorepalSynced;

        /// <summary>
        /// Time values are kept as plain long counts whose names mark them as milliseconds; nothing
        /// in this class converts them to dates.
        /// </summary>
        [MapTo("purchaseTimeMillis")]
        [DoNotNotify]
        public long PurchaseTimeMillis
        {
            get => IsManaged ? (long)GetValue("purchaseTimeMillis") : _PurchaseTimeMillis;
            set
            {
                if (!IsManaged)
                {
                    _PurchaseTimeMillis = value;
                    RaisePropertyChanged(nameof(PurchaseTimeMillis));
                }
                else SetValue("purchaseTimeMillis", value);
            }
        }
        private long _PurchaseTimeMillis;

        [MapTo("purchaseActiveStartMillis")]
        [DoNotNotify]
        public long PurchaseActiveStartMillis
        {
            get => IsManaged ? (long)GetValue("purchaseActiveStartMillis") : _PurchaseActiveStartMillis;
            set
            {
                if (!IsManaged)
                {
                    _PurchaseActiveStartMillis = value;
                    RaisePropertyChanged(nameof(PurchaseActiveStartMillis));
                }
                else SetValue("purchaseActiveStartMillis", value);
            }
        }
        private long _PurchaseActiveStartMillis;

        [MapTo("purchaseActiveEndMillis")]
        [DoNotNotify]
        public long PurchaseActiveEndMillis
        {
            get => IsManaged ? (long)GetValue("purchaseActiveEndMillis") : _PurchaseActiveEndMillis;
            set
            {
                if (!IsManaged)
                {
                    _PurchaseActiveEndMillis = value;
                    RaisePropertyChanged(nameof(PurchaseActiveEndMillis));
                }
                else SetValue("purchaseActiveEndMillis", value);
            }
        }
        private long _PurchaseActiveEndMillis;

        /// <summary>
        /// The token is plain text and stays null on an unmanaged object until it is assigned.
        /// </summary>
        [MapTo("token")]
        [DoNotNotify]
        public string Token
        {
            get => IsManaged ? (string)GetValue("token") : _Token;
            set
            {
                if (!IsManaged)
                {
                    _Token = value;
                    RaisePropertyChanged(nameof(Token));
                }
                else SetValue("token", value);
            }
        }
        private string _Token;

        [MapTo("productId")]
        [DoNotNotify]
        public string ProductId
        {
            get => IsManaged ? (string)GetValue("productId") : _ProductId;
            set
            {
                if (!IsManaged)
                {
                    _ProductId = value;
                    RaisePropertyChanged(nameof(ProductId));
                }
                else SetValue("productId", value);
            }
        }
        private string _ProductId;

        /// <summary>
        /// Purchase and consumption states are stored as raw long codes rather than typed enums,
        /// and this class does no mapping to the billing library's state values.
        /// </summary>
        [MapTo("purchaseState")]
        [DoNotNotify]
        public long PurchaseState
        {
            get => IsManaged ? (long)GetValue("purchaseState") : _PurchaseState;
            set
            {
                if (!IsManaged)
                {
                    _PurchaseState = value;
                    RaisePropertyChanged(nameof(PurchaseState));
                }
                else SetValue("purchaseState", value);
            }
        }
        private long _PurchaseState;

        [MapTo("consumptionState")]
        [DoNotNotify]
        public long ConsumptionState
        {
            get => IsManaged ? (long)GetValue("consumptionState") : _ConsumptionState;
            set
            {
                if (!IsManaged)
                {
                    _ConsumptionState = value;
                    RaisePropertyChanged(nameof(ConsumptionState));
                }
                else SetValue("consumptionState", value);
            }
        }
        private long _ConsumptionState;
    }
}
