/*
 * Carries one transfer progress report: a running byte count and, once IsComplete is set, whether
 * the transfer failed and why. All four values are set by the internal constructor; only Failed
 * keeps a public setter.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    class TransferProgressEventArgs : EventArgs
    {
        private bool _failed = false;

        /// <summary>
        /// Indicates whether the transfer failed.  Set only if IsComplete is true
        /// </summary>
        public bool Failed
        {
            get { return _failed; }
            set { _failed = value; }
        }

        string _errorMessage;

        /// <summary>
        /// Message for failed transfer.  Set only if Failed is true.
        /// </summary>
        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set { _errorMessage = value; }
        }

        long bytesTransferred;

        /// <summary>
        /// Total amount of bytes transferred.  
        /// </summary>
        public Int64 BytesTransferred
        {
            get { return bytesTransferred; }
            private set { bytesTransferred = value; }
        }

        bool isComplete;
        public bool IsComplete
        {
            get { return isComplete; }
            private set { isComplete = value; }
        }

        /// <summary>
        /// The arguments are stored as given. The caller must keep Failed and ErrorMessage
        /// consistent with IsComplete, as the property summaries describe.
        /// </summary>
        internal TransferProgressEventArgs(bool IsComplete, long BytesTransferred, bool Failed, string ErrorMessage)
        {
            this.IsComplete = IsComplete;
            this.BytesTransferred = BytesTransferred;
            this.Failed = Failed;
            this.ErrorMessage = ErrorMessage;
        }
    }
}
