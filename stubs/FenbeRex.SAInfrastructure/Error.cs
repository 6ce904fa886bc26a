// Replacement for the FenbeRex agent's FenbeRex.SAInfrastructure.Error assembly: the result object
// that every call returns instead of throwing.
using System;

namespace FenbeRex.SAInfrastructure.Error
{
    /// <summary>
    /// A new Error is a success; SetError turns it into a failure with a code and a description,
    /// and Reset turns it back into a success.
    /// </summary>
    public class Error
    {
        protected bool m_Success = true;
        protected int m_ErrorCode;
        protected string m_ErrorDescription = string.Empty;

        public bool Success { get { return m_Success; } }

        public string FenbeRexErrorDescription { get { return m_ErrorDescription; } }

        public void SetError(Exception a_Exception)
        {
            SetError(a_Exception.HResult, a_Exception.Message);
        }

        public void SetError(int a_ErrorCode, string a_ErrorDescription)
        {
            m_Success = false;
            m_ErrorCode = a_ErrorCode;
            m_ErrorDescription = a_ErrorDescription;
        }

        public string BuildErrorReport()
        {
            return string.Format("Error code: {0}, Description: {1}", m_ErrorCode, m_ErrorDescription);
        }

        public void Reset()
        {
            m_Success = true;
            m_ErrorCode = 0;
            m_ErrorDescription = string.Empty;
        }
    }
}
