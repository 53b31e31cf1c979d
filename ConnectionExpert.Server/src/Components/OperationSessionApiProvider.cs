namespace ConnectionExpert.Server.Components
{
    using System;
    using System.Collections.Concurrent;

    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// The operation session API provider
    /// </summary>
    public class OperationSessionApiProvider : IApiProvider
    {
        /// <summary>
        /// The repository.
        /// </summary>
        private readonly IOperationSessionRepository mSessionRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationSessionApiProvider"/> class.
        /// </summary>
        /// <param name="sessionRepository">The session repository.</param>
        public OperationSessionApiProvider(IOperationSessionRepository sessionRepository)
        {
            if (sessionRepository == null)
            {
                throw new ArgumentNullException("sessionRepository");
            }

            this.mSessionRepository = sessionRepository;
        }

        /// <summary>
        /// Registers api in repository.        
        /// Naming Convention used to recognize Non-IO Keyword or IO Keyword: 
        /// All Non-IO keyword should be <Prefix-RestfulAPIVerb-Object>. e.g. Ace-UpdateRemoteIoServerSettings
        /// All IO keyword should be <IOPrefix-IORestfulAPIVerb-Object>. e.g. AceGetVisaOptions
        /// </summary>
        /// <param name="repository">The repository.</param>
        public void Register(IApiRepository repository)
        {
            repository.Register("AceGetOperationSession", this.OnGetOperationSession);
        }

        /// <summary>
        /// Called when get operation session.
        /// </summary>
        /// <param name="context">The context.</param>
        private void OnGetOperationSession(RequestContext context)
        {
            OperationSession session = context.GetData<OperationSession>();
            if (session != null)
            {
                var existSession = this.mSessionRepository.GetSession(session.Id);
                if (existSession == null)
                {
                    existSession = new OperationSession() { Id = session.Id, IsFinished = true, Status = session.Status };
                }

                context.Response(existSession);
            }
        }
    }
}
