// Replacement for the FenbeRex agent's FenbeRex.SAAgentCommon assembly: its singleton holder.
namespace FenbeRex.SAAgentCommon
{
    /// <summary>
    /// Gives one shared instance per type T, created on the first call.
    /// </summary>
    public static class CSingleton<T> where T : class, new()
    {
        private static readonly object s_Lock = new object();
        private static T s_Instance;

        public static T CreateInstance()
        {
            lock (s_Lock)
            {
                if (s_Instance == null)
                {
                    s_Instance = new T();
                }
                return s_Instance;
            }
        }
    }
}
