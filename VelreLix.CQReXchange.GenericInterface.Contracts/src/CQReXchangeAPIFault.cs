/*
 * A serializable fault body with an error code and a message, both marked as data members so both
 * are serialized with it.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    [Serializable]
    [DataContract]
    public class CQReXchangeAPIFault
    {
        #region Public Enums

        public enum CQReXchangeAPIErrorCodes
        {
            GeneralError = 1,
            InsertError = 2,
            UpdateError = 3,
            RetrieveError = 4,
            DeletionError = 5
        }
        #endregion

        #region Public Properties

        [DefaultValue(CQReXchangeAPIErrorCodes.GeneralError)]
        [DataMember]
        public CQReXchangeAPIErrorCodes ErrorCode { get; set; } = CQReXchangeAPIErrorCodes.GeneralError;

        [DataMember]
        public string ErrorMessage { get; set; }
        #endregion
    }
}
