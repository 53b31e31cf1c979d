/*
 * Handles four alias requests from clients: listing aliases, adding or renaming one, deleting one,
 * and proposing an unused name. Each handler reads a MetaDictionary from the request context and
 * applies every alias add or delete to both the alias repository and the configure data store. It
 * then answers through context.Response, with either a payload or an error text. After a change,
 * the raw instrument whose address list contains the affected VISA address has its packages
 * updated. Exceptions are caught, logged and turned into error responses.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System;
using System.Linq;
using System.Text;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    ///     Provide alias API
    /// </summary>
    /// <seealso cref="ConnectionExpert.Server.Framework.IApiProvider" />
    public sealed class AliasApiProvider : IApiProvider
	{
		/// <summary>
		/// Passed to UpdatePackages when a raw instrument must be refreshed after an alias change.
		/// </summary>
		private readonly IServiceProvider mServiceProvider;
		private readonly ILogger mLogger;
		private readonly IAliasRepository mAliasRepository;
        private readonly IInstrumentRepository mInstrumentRepository;
        /// <summary>
        /// The persisted copy of the aliases; each add or delete on mAliasRepository is repeated
        /// here.
        /// </summary>
        private readonly IConfigureDataStore mConfigureDataStore;
        private readonly IRawInstrumentRepository mRawInstrumentRepository;

        /// <summary>
        ///     Initializes a new instance of the <see cref="AliasApiProvider" /> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="aliasRepository">The alias repository.</param>
        /// <param name="repository">The instrument repository</param>
        /// <param name="rawInstrumentRepository">The raw instrument repository</param>
        /// <param name="configureDataStore">The Configure Data Store</param>
        /// <param name="loggerFactory">The loggerFactory.</param>
        public AliasApiProvider(IServiceProvider serviceProvider, IAliasRepository aliasRepository, IInstrumentRepository repository, IRawInstrumentRepository rawInstrumentRepository, IConfigureDataStore configureDataStore, ILoggerFactory loggerFactory)
		{
			mServiceProvider = serviceProvider;
			mAliasRepository = aliasRepository;
            mInstrumentRepository = repository;
            mRawInstrumentRepository = rawInstrumentRepository;
            mConfigureDataStore = configureDataStore;
            mLogger = loggerFactory.CreateLogger<AliasApiProvider>();
		}

		/// <summary>
		///     Gets the visa aliases.
		/// </summary>
		/// <param name="context">The request context.</param>
		private void DoGetVisaAliases(RequestContext context)
		{
			try
			{
				if (context == null)
				{
					return;
				}

				var aliases = mAliasRepository.GetVisaAliases();
                var visaAliasDictionary = new MetaDictionary();
                var siclAliasDictionary = new MetaDictionary();
                // Every alias goes into the VISA map, but only aliases with a non-empty SICL
                // target go into the SICL map, so the two maps can differ in size.
                foreach (var alias in aliases)
                {
                    visaAliasDictionary.Add(alias.Name, alias.VisaTarget);
                    if (!string.IsNullOrEmpty(alias.SiclTarget))
                    {
                        siclAliasDictionary.Add(alias.Name, alias.SiclTarget);
                    }
                }

                // Put both alias dictionaries into the response
                var response = new MetaDictionary();
                response.Add("AliasVisaAliases", visaAliasDictionary);
                response.Add("AliasSiclAliases", siclAliasDictionary);
                context.Response(response);
			}
			catch (Exception ex)
			{
				var message = string.Format("Error generating VISA Alias info. Message is\n{0}", ex.Message);
				ex.Handle(mLogger, message);
				context.Response(null, "Unable to get the VISA Alias information");
			}
		}

		/// <summary>
		///     Adds or updates the alias.
		/// </summary>
		/// <param name="context">The request context.</param>
		private void DoAddOrUpdateVisaAlias(RequestContext context)
		{
			var responded = false;
			try
			{
				if (context == null)
				{
					return;
				}

				// AliasOldName is empty for a plain add. AliasVisaId and AliasSiclId may be empty,
				// in which case the old alias's targets are reused further down.
				var aliasInfo = context.GetData<MetaDictionary>();
                var oldAliasName = aliasInfo.GetString("AliasOldName", string.Empty);
                var newAliasName = aliasInfo.GetString("AliasName", string.Empty);
                var newVisaTarget = aliasInfo.GetString("AliasVisaId", string.Empty);
                var newSiclTarget = aliasInfo.GetString("AliasSiclId", string.Empty);
                var oldVisaTarget = string.Empty;
                var oldSiclTarget = string.Empty;

				if (string.IsNullOrEmpty(newAliasName))
				{
					context.Response(null, "Missing alias name");
                    return;
				}

                // A name equal to any interface's VISA or SICL id gets a numeric suffix. Example:
                // if GPIB0 and GPIB0_1 are both interface ids, the loop tries GPIB0_1, then tries
                // GPIB0_2 and keeps it if free. Only interface ids are checked here; an existing
                // alias with the chosen name is replaced below.
                if (!AliasSpecialValidation(newAliasName))
                {
                    // A name needs to be generated
                    var sb = new StringBuilder(newAliasName);
                    var counter = 1;
                    var done = false;
                    while (!done)
                    {
                        sb.AppendFormat("_{0}", counter);
                        if ((done = AliasSpecialValidation(sb.ToString())) == false)
                        {
                            // Resetting to the bare name before the next try keeps suffixes from
                            // stacking, so the loop yields GPIB0_2 and never GPIB0_1_2.
                            sb.Clear();
                            sb.Insert(0, newAliasName);
                            ++counter;
                        }
                    }
                    newAliasName = sb.ToString();
                }

                // Delete any pre-existing aliases that conflict.
                // First, search for an alias that already has the new name
                var alias = mAliasRepository.GetVisaAliasByAliasName(newAliasName);
                if (alias != null)
                {
                    oldVisaTarget = alias.VisaTarget;
                    oldSiclTarget = alias.SiclTarget;
                    mAliasRepository.DeleteVisaAlias(newAliasName);
                    mConfigureDataStore.DeleteAlias(alias);
                }

                // Next, search for existing alias with the old name
                alias = mAliasRepository.GetVisaAliasByAliasName(oldAliasName);
                if (alias != null)
                {
                    // Refresh the instrument of the alias removed above before its target is replaced.
                    UpdateInstrument(oldVisaTarget);
                    oldVisaTarget = alias.VisaTarget;
                    oldSiclTarget = alias.SiclTarget;
                    mAliasRepository.DeleteVisaAlias(oldAliasName);
                    mConfigureDataStore.DeleteAlias(alias);
                }

                // At this point we have either deleted an existing alias with a matching name or no match was found.
                // If there was a match, update the instrument
                if (!string.IsNullOrEmpty(oldVisaTarget))
                {
                    UpdateInstrument(oldVisaTarget);
                }

                alias = new ModelVisaAlias();
                alias.Name = newAliasName;
                // An empty AliasVisaId keeps the previous target, so a client can rename without
                // resending the address. When neither a new nor an old target exists, the request
                // is refused.
                alias.VisaTarget = String.IsNullOrEmpty(newVisaTarget) ? oldVisaTarget : newVisaTarget;
                if (string.IsNullOrEmpty(alias.VisaTarget))
                {
                    context.Response(null, "missing alias VisaId");
                    return;
                }
                // The SICL choice follows the VISA id. When a new VISA id was sent, the new SICL
                // id is used even if it is empty; otherwise the old SICL target is kept.
                alias.SiclTarget = String.IsNullOrEmpty(newVisaTarget) ? oldSiclTarget : newSiclTarget;

                // The alias is added to both stores, matching the paired deletes above. The
                // success response is then sent before the instrument refresh runs.
                mAliasRepository.AddVisaAlias(alias);
                mConfigureDataStore.AddVisaAliasToDataStore(alias);

				// Success...   Send a response
				context.Response(null);
				responded = true;

                // Now that we have a successful alias update, update the instrument
                UpdateInstrument(alias.VisaTarget);
            }
			catch (Exception ex)
			{
				var message = string.Format("Error generating VISA Alias info. Message is\n{0}", ex.Message);
				ex.Handle(mLogger, message);
				if (!responded)
				{
					context.Response(null, "Unable to add the VISA Alias information");
				}
			}
		}

		/// <summary>
		///     Deletes the alias.
		/// </summary>
		/// <param name="context">The request context.</param>
		private void DoDeleteVisaAlias(RequestContext context)
		{
			try
			{
				if (context == null)
				{
					return;
				}

				var aliasInfo = context.GetData<MetaDictionary>();
				var aliasName = aliasInfo.GetString("AliasName", string.Empty);

				if (string.IsNullOrEmpty(aliasName))
				{
					context.Response(null, "Missing alias name");
				}
				else
				{
                    // Deleting a name that does not exist still gets a success response.
                    var alias = mAliasRepository.GetVisaAliasByAliasName(aliasName);
                    if (alias != null)
                    {
                        mAliasRepository.DeleteVisaAlias(aliasName);
                        mConfigureDataStore.DeleteAlias(alias);
                        // The refresh uses the VISA target of the alias object fetched before
                        // deletion.
                        UpdateInstrument(alias.VisaTarget);
                    }
                    context.Response(null);
				}
			}
			catch (Exception ex)
			{
				var message = string.Format("Error generating VISA Alias info. Message is\n{0}", ex.Message);
				ex.Handle(mLogger, message);
				context.Response(null, "Unable to get the VISA Alias information");
			}
		}

        /// <summary>
        ///     Generate a proposed alias name that isn't already in use
        /// </summary>
        /// <param name="context">The request context.</param>
        private void DoGenerateUniqueVisaAlias(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                var visaInfo = context.GetData<MetaDictionary>();
                // The seed is the base name. The repository picks an unused variant, which is
                // returned under GeneratedAliasName.
                var aliasName = visaInfo.GetString("GenerateAliasSeed", string.Empty);

                if (string.IsNullOrEmpty(aliasName))
                {
                    context.Response(null, "Missing alias name");
                }
                else
                {
                    var workingName = mAliasRepository.GenerateUniqueAlias(aliasName);
                    var payload = new MetaDictionary();
                    payload.Add("GeneratedAliasName", workingName);
                    context.Response(payload);
                }
            }
            catch (Exception ex)
            {
                var message = string.Format("Error generating VISA Alias info. Message is\n{0}", ex.Message);
                ex.Handle(mLogger, message);
                context.Response(null, "Unable to get the VISA Alias information");
            }
        }

        /// <summary>
        ///     Check to see if aliasName already exists in the Visa or Sicl ids of the known interfaces
        /// </summary>
        /// <param name="aliasName">Proposed alias name</param>
        /// <returns>True if aliasName matches no visa or sicl id of any interface</returns>
        private bool AliasSpecialValidation(string aliasName)
        {
            // This is a linear scan over all interfaces using exact, case-sensitive == comparison,
            // so gpib0 does not clash with GPIB0.
            var isValid = true;
            var instruments = mInstrumentRepository.GetInterfaces();
            foreach (var instrument in instruments)
            {
                if (instrument.SiclInterfaceId == aliasName || instrument.VisaInterfaceId == aliasName)
                {
                    isValid = false;
                    break;
                }
            }

            return isValid;
        }

        /// <summary>
        ///     Update an instrument associated with a particular visa address
        /// </summary>
        /// <param name="visaAddress">The visa address of the instrument to update</param>
        private void UpdateInstrument(string visaAddress)
        {
            // An empty address means there is nothing to refresh, for example a removed alias that
            // had no VISA target.
            if (string.IsNullOrEmpty(visaAddress))
            {
                return;
            }
            var rawInstruments = mRawInstrumentRepository.GetInstruments();
            // Only the first raw instrument whose address list contains this exact VISA address is
            // updated; others sharing the address are left alone.
            var rawInstrument = rawInstruments.FirstOrDefault(x =>
            {
                return x.GetAddressList().Any(a => a.VisaAddress == visaAddress);
            });

            if (rawInstrument != null)
            {
                rawInstrument.UpdatePackages(mServiceProvider);
            }
        }

        /// <summary>
        ///     Registers the specified API handlers to the specified <paramref name="repository" />
        /// </summary>
        /// <param name="repository">The repository.</param>
        public void Register(IApiRepository repository)
		{
			// These request names, including the lowercase "alias" in Ace-GenerateUniquealias, are
			// how requests reach the handlers above.
			repository.Register("Ace-GetVisaAliases", DoGetVisaAliases);
			repository.Register("Ace-DeleteVisaAlias", DoDeleteVisaAlias);
			repository.Register("Ace-AddOrUpdateVisaAlias", DoAddOrUpdateVisaAlias);
            repository.Register("Ace-GenerateUniquealias", DoGenerateUniqueVisaAlias);
		}
	}
}
