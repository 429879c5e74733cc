/*
 * Carries one user record between a client and CQRiT for SetUsers, GetUsers and GetUserByID. A
 * user is identified three ways: ThirdPartyUserID, CQRiTUserID and CQRiTUserPIN, and service
 * lookups go by the third-party ID. The remaining fields hold contact details, card data,
 * biometric data and status flags, all starting as null or false except Active.
 */
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class User
    {
        /// <summary>
        /// The CQRiT ID is uint? while the third-party ID is ulong?, so a third-party ID above
        /// uint.MaxValue (4294967295) cannot be copied into CQRiTUserID.
        /// </summary>
        private uint? cqritUserID = null;
        private ulong? cqritUserPIN = null;
        private ulong? thirdPartyUserID = null;
        private string firstName = null;
        private string lastName = null;
        private string phone1 = null;
        private string phone2 = null;
        private string email = null;
        private string company = null;
        private string extra1 = null;
        private string extra2 = null;
        private string notes = null;
        /// <summary>
        /// A byte array is a reference type, so the property stores and returns the caller's own
        /// array. Changing that array after assignment also changes what this record will send.
        /// </summary>
        private byte[] biometricData = null;
        /// <summary>
        /// FacilityCode, CardID and IssueCode are independent nullable longs, so any of them can be
        /// left null without affecting the others.
        /// </summary>
        private long? facilityCode = null;
        private long? cardID = null;
        private long? issueCode = null;
        /// <summary>
        /// active starts true, matching its DefaultValue, so a newly built user is active unless
        /// the flag is cleared.
        /// </summary>
        private bool active = true;
        /// <summary>
        /// GetUsers takes a thirdPartyUsersOnly switch, and a caller that filters a full result
        /// itself can test this flag on each record.
        /// </summary>
        private bool isThirdPartyUser = false;
        private string cqReXchangeInstanceID = null;
        /// <summary>
        /// Starts null, so a record built on the client carries no error text.
        /// </summary>
        private string error = null;
        /// <summary>
        /// Kept separate from biometricData, so a record can hold biometric bytes and have this
        /// flag set at the same time.
        /// </summary>
        private bool ignoreBiometricData = false;

        [DefaultValue(null)]
        public ulong? ThirdPartyUserID
        {
            get => thirdPartyUserID;
            set => thirdPartyUserID = value;
        }

        [DefaultValue(null)]
        public uint? CQRiTUserID
        {
            get => cqritUserID;
            set => cqritUserID = value;
        }

        [DefaultValue(null)]
        public ulong? CQRiTUserPIN
        {
            get => cqritUserPIN;
            set => cqritUserPIN = value;
        }

        [DefaultValue(null)]
        public string FirstName
        {
            get => firstName;
            set => firstName = value;
        }

        [DefaultValue(null)]
        public string LastName
        {
            get => lastName;
            set => lastName = value;
        }

        [DefaultValue(null)]
        public string Phone1
        {
            get => phone1;
            set => phone1 = value;
        }

        [DefaultValue(null)]
        public string Phone2
        {
            get => phone2;
            set => phone2 = value;
        }

        [DefaultValue(null)]
        public string Email
        {
            get => email;
            set => email = value;
        }

        [DefaultValue(null)]
        public string Company
        {
            get => company;
            set => company = value;
        }

        [DefaultValue(null)]
        public string Extra1
        {
            get => extra1;
            set => extra1 = value;
        }

        [DefaultValue(null)]
        public string Extra2
        {
            get => extra2;
            set => extra2 = value;
        }

        [DefaultValue(null)]
        public string Notes
        {
            get => notes;
            set => notes = value;
        }

        [DefaultValue(null)]
        public byte[] BiometricData
        {
            get => biometricData;
            set => biometricData = value;
        }

        [DefaultValue(null)]
        public long? FacilityCode
        {
            get => facilityCode;
            set => facilityCode = value;
        }

        [DefaultValue(null)]
        public long? CardID
        {
            get => cardID;
            set => cardID = value;
        }

        [DefaultValue(null)]
        public long? IssueCode
        {
            get => issueCode;
            set => issueCode = value;
        }

        [DefaultValue(true)]
        public bool Active
        {
            get => active;
            set => active = value;
        }

        [DefaultValue(false)]
        public bool IsThirdPartyUser
        {
            get => isThirdPartyUser;
            set => isThirdPartyUser = value;
        }

        [DefaultValue(null)]
        public string CQReXchangeInstanceID
        {
            get => cqReXchangeInstanceID;
            set => cqReXchangeInstanceID = value;
        }

        [DefaultValue(null)]
        public string Error
        {
            get => error;
            set => error = value;
        }

        [DefaultValue(false)]
        public bool IgnoreBiometricData
        {
            get => ignoreBiometricData;
            set => ignoreBiometricData = value;
        }
    }
}
