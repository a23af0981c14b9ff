namespace NetAppUtils
{
    /// <summary>
    /// Wrapper class for the result of a singular API call with the counter name it was made for
    /// </summary>
    public class ResultCounter 
    {
        /// <summary>
        /// Starts with empty strings instead of null so callers can read both properties without a
        /// null check.
        /// </summary>
        public ResultCounter()
        {
            Result = "";
            Name   = "";
        }

        public ResultCounter(string name, string result)
        {
            Result = result;
            Name = name;
        }

        public string Result { get;  set; }

        public string Name { get; set; }
    }
}
