/*
 * Describes a time profile exchanged through GetAllTimeProfiles, GetTimeProfileByID and
 * SetTimeProfiles: a start and finish TimeSpan, a cycle type and a day selection, plus the
 * third-party ID and flags shared with the other contract records. DefaultValue attributes only
 * describe defaults to serializers and tools, and the starting values actually come from the field
 * initializers.
 */
using System;
using System.ComponentModel;

namespace VelreLix.CQReXchange.GenericInterface.Contracts
{
    public class TimeProfile
    {
        private ulong? thirdPartyTimeProfileID = null;
        private string timeProfileName = null;
        /// <summary>
        /// StartTime and FinishTime are not nullable, so an unset profile carries TimeSpan.Zero for
        /// both rather than null.
        /// </summary>
        private TimeSpan startTime;
        private TimeSpan finishTime;
        private CycleType? timeProfileCycleType;
        /// <summary>
        /// dayMask holds DaysOfWeek bits combined with bitwise OR and cast to byte. For Monday,
        /// Wednesday and Friday it is 2 | 8 | 32 = 42, and all seven days give 127, which still
        /// fits in the byte.
        /// </summary>
        private byte dayMask = 0;
        private byte dayNumber = 0;
        private bool active;
        private string cqReXchangeInstanceID = null;
        private bool isThirdPartyTimeProfile = false;
        private string error = null;

        [DefaultValue(null)]
        public ulong? ThirdPartyTimeProfileID
        {
            get => thirdPartyTimeProfileID;
            set => thirdPartyTimeProfileID = value;
        }

        [DefaultValue(null)]
        public string TimeProfileName
        {
            get => timeProfileName;
            set => timeProfileName = value;
        }

        [DefaultValue(null)]
        public TimeSpan StartTime
        {
            get => startTime;
            set => startTime = value;
        }

        [DefaultValue(null)]
        public TimeSpan FinishTime
        {
            get => finishTime;
            set => finishTime = value;
        }

        [DefaultValue(CycleType.Weekly)]
        public CycleType? TimeProfileCycleType
        {
            get => timeProfileCycleType;
            set => timeProfileCycleType = value;
        }

        [DefaultValue(0)]
        public byte DayMask
        {
            get => dayMask;
            set => dayMask = value;
        }

        [DefaultValue(0)]
        public byte DayNumber
        {
            get => dayNumber;
            set => dayNumber = value;
        }

        [DefaultValue(true)]
        public bool Active
        {
            get => active;
            set => active = value;
        }

        [DefaultValue(null)]
        public string CQReXchangeInstanceID
        {
            get => cqReXchangeInstanceID;
            set => cqReXchangeInstanceID = value;
        }

        [DefaultValue(false)]
        public bool IsThirdPartyTimeProfile
        {
            get => isThirdPartyTimeProfile;
            set => isThirdPartyTimeProfile = value;
        }

        [DefaultValue(null)]
        public string Error
        {
            get => error;
            set => error = value;
        }

        /// <summary>
        /// The field holding this enum is nullable and has no initializer, so a new profile has no
        /// cycle type until one is set.
        /// </summary>
        public enum CycleType
        {
            Weekly = 240,
            FirstDayMask = 195,
            SecondDayMask = 180,
            ThirdDayMask = 165,
            FourthDayMask = 150,
            EveryDayMask = 135
        }

        /// <summary>
        /// Each day is its own bit, so any set of days combines into DayMask without overlap.
        /// </summary>
        public enum DaysOfWeek : byte
        {
            SUNDAY = 1,
            MONDAY = 2,
            TUESDAY = 4,
            WEDNESDAY = 8,
            THURSDAY = 16,
            FRIDAY = 32,
            SATURDAY = 64
        }
    }
}
