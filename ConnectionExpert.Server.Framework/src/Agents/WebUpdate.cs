using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// Checks a web service for an XML document now and then (unless checks are disabled in the non-config store) and
    /// hands the model made from it to the subclass. The URL can be overridden in the non-config store under urlKey.
    /// </summary>
    public abstract class WebUpdate<T> where T : class
    {
        private readonly string mDisableChecksKey;

        protected WebUpdate(INonconfigDataStore nonConfigDataManager, ILoggerFactory loggerFactory, string disableChecksKey)
        {
            NonConfigDataManager = nonConfigDataManager ?? throw new ArgumentNullException(nameof(nonConfigDataManager));
            Logger = loggerFactory == null ? null : loggerFactory.CreateLogger(GetType().Name);
            mDisableChecksKey = disableChecksKey;
        }

        /// <summary>Time between two checks.</summary>
        public TimeSpan CheckInterval { get; set; } = TimeSpan.FromDays(1);

        protected INonconfigDataStore NonConfigDataManager { get; }

        protected ILogger Logger { get; }

        /// <summary>Whether checks are disabled; setting it stores the choice in the non-config store.</summary>
        protected bool DisableDorbelioUpdateChecks
        {
            get { return GetDisableDorbelioUpdateChecks(); }
            set
            {
                var data = NonConfigDataManager.GetNonconfigData();
                data.AddDorbelioInfo(mDisableChecksKey, value.ToString());
                NonConfigDataManager.SaveNonconfigData(data);
            }
        }

        protected virtual bool GetDisableDorbelioUpdateChecks()
        {
            return !string.IsNullOrEmpty(mDisableChecksKey) && NonConfigDataManager.GetNonconfigData().GetDorbelioInfo(mDisableChecksKey, false);
        }

        /// <summary>Checks now, then every CheckInterval until cancelled.</summary>
        protected void TimedDiscovery(CancellationToken token, string urlKey, string defaultUrl)
        {
            while (!token.IsCancellationRequested)
            {
                Discovery(urlKey, defaultUrl);
                if (token.WaitHandle.WaitOne(CheckInterval))
                {
                    break;
                }
            }
        }

        /// <summary>One check: fetch the document and process it.</summary>
        protected void Discovery(string urlKey, string defaultUrl)
        {
            if (DisableDorbelioUpdateChecks)
            {
                return;
            }
            try
            {
                var url = NonConfigDataManager.GetNonconfigData().GetDorbelioInfo(urlKey, defaultUrl);
                var request = WebRequest.Create(url);
                request.Timeout = 30000;
                var document = new XmlDocument();
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    document.Load(stream);
                }
                var model = ProcessXml(document);
                if (model != null)
                {
                    ProcessModelInfo(model);
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is XmlException || ex is NotSupportedException || ex is UriFormatException)
            {
                if (Logger != null)
                {
                    Logger.LogInformation("Update check from {0} failed: {1}", urlKey, ex.Message);
                }
            }
        }

        /// <summary>The attribute's value, or empty.</summary>
        protected string GetAttribute(XmlNode node, string name)
        {
            var attribute = node == null || node.Attributes == null ? null : node.Attributes[name];
            return attribute == null ? string.Empty : attribute.Value;
        }

        /// <summary>The text of the node's child element of that name, or empty.</summary>
        protected string GetNodeValue(XmlNode node, string name)
        {
            var child = node == null ? null : node[name];
            return child == null ? string.Empty : child.InnerText;
        }

        protected abstract T ProcessXml(XmlDocument document);

        protected abstract void ProcessModelInfo(T model);
    }
}
