/*
 * Holds one entry of the CQRiT event log as returned by GetLogEvents. Every value is nullable or
 * defaults to null or false, so a field the server leaves unset reads as null rather than as zero.
 */
using System;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class LogEvent
    {
        /// <summary>
        /// LogID is the value to hand to AcknowledgeLogEvents once the event is processed, and that
        /// method takes a plain uint, so a null LogID must be handled before acknowledging.
        /// </summary>
        private uint? logID = null;
        private DateTime? logDateTime = null;
        private string logData = null;
        private short? cabinetID = null;
        private uint? userID = null;
        private short? panelID = null;
        private int? keyID = null;
        private string alarmGroup = null;
        private bool isAlarm = false;

        public uint? LogID
        {
            get => logID;
            set => logID = value;
        }

        public DateTime? LogDateTime
        {
            get => logDateTime;
            set => logDateTime = value;
        }

        public string LogData
        {
            get => logData;
            set => logData = value;
        }

        public short? CabinetID
        {
            get => cabinetID;
            set => cabinetID = value;
        }

        public uint? UserID
        {
            get => userID;
            set => userID = value;
        }

        public short? PanelID
        {
            get => panelID;
            set => panelID = value;
        }

        public int? KeyID
        {
            get => keyID;
            set => keyID = value;
        }

        public string AlarmGroup
        {
            get => alarmGroup;
            set => alarmGroup = value;
        }

        public bool IsAlarm
        {
            get => isAlarm;
            set => isAlarm = value;
        }
    }
}
