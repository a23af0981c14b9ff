/*
 * Turns a channel definition into a Result for either a whole or a floating value. The channel's
 * name falls back to its Id, IsDif sets difference mode, Unit text is mapped to a UnitType, and a
 * custom unit overrides it.
 */
using System;
using Lordalix.Xml;

namespace SQLSensorAdv
{
    /// <summary>
    /// Definition of one channel: which value it selects and how its result is shown.
    /// </summary>
    public class Channel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Selector { get; set; }
        public string Unit { get; set; }
        public string CustomUnit { get; set; }
        public bool IsDif { get; set; }

        /// <summary>
        /// For example, Id 3 with the Name " " gives the channel "Id 3".
        /// </summary>
        private string ChannelName => string.IsNullOrWhiteSpace(Name) ? "Id " + Id : Name;

        public Result GetResult(long value)
        {
            return Define(new Result(ChannelName, value));
        }

        public Result GetResult(double value)
        {
            return Define(new Result(ChannelName, value));
        }

        private Result Define(Result result)
        {
            if (IsDif)
            {
                result.Mode = ModeType.Difference;
            }
            // Matching ignores case. Null or unknown Unit text leaves the result's unit unset.
            if (Enum.TryParse(Unit, true, out UnitType unit))
            {
                result.Unit = unit;
            }
            // Because this check comes second, a non-empty CustomUnit always replaces the Unit
            // parsed above.
            if (!string.IsNullOrEmpty(CustomUnit))
            {
                result.Unit = UnitType.Custom;
                result.CustomUnit = CustomUnit;
            }
            return result;
        }
    }
}
