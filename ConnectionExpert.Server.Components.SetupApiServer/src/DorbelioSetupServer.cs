/*
 * Serves a set of named request handlers for instrument-connectivity setup. They read version and
 * directory strings from a non-config data store, test whether an interface exists, switch a
 * remote IO server's auto-start, manage VISA aliases, read or write model properties by
 * reflection, and add or update a localhost LAN device. Every public handler follows the same
 * shape: return if the context is null, read a MetaDictionary from the request, validate its keys,
 * then either reply through context.Response or pass a message to HandleError. Services are
 * resolved once in the constructor, while the alias repository and non-config store are fetched on
 * each call. Model changes are handed to the discovery engine's Verify method rather than written
 * to the repository here.
 */
using Connectivity.Common;
using Connectivity.DorbelioSetupComponent;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.LAN;
using ConnectionExpert.Server.Components.RemoteIoServer;
using ConnectionExpert.Server.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LximDnsBrowserLite = Keysight.GartaLin.Connectivity.MdnsBrowser;

namespace ConnectionExpert.Server.Components.SetupApiServer
{
    /// <summary>
    /// DorbelioSetupServer class.
    /// </summary>
    public class DorbelioSetupServer : IApiProvider
    {
        #region "Private Members"
        /// <summary>
        /// Kept after construction because the alias handlers and GetNonConfigData resolve their
        /// services from it on each call rather than caching them.
        /// </summary>
        private IServiceProvider mServiceProvider;
        private ILogger mLogger;
        /// <summary>
        /// Receives changed model elements through Verify. RemoteIoServerControl and SetAttribute
        /// send their success reply only inside the branch where this is not null.
        /// </summary>
        private IInstrumentDiscoveryEngine mDiscoveryEngine;
        /// <summary>
        /// Source of interfaces, devices and VISA-name lookups. Each handler that reads it checks
        /// it for null first and reports "No Model Information." when it is missing.
        /// </summary>
        private IInstrumentSafeRepository mInstrumentRepository;
        /// <summary>
        /// Persistent store that the alias handlers keep in step with the alias repository: each
        /// deletion or addition is applied to the repository first and then here.
        /// </summary>
        private IConfigureDataStore mConfigureDataStore;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceProvider">Service Provider</param>
        public DorbelioSetupServer( IServiceProvider serviceProvider )
        {
            mServiceProvider = serviceProvider;
            // Resolved once here. Handlers test the discovery engine and instrument repository for
            // null before use, so a provider lacking either still constructs this class.
            mDiscoveryEngine = mServiceProvider.GetService<IInstrumentDiscoveryEngine>();
            mInstrumentRepository = mServiceProvider.GetService<IInstrumentSafeRepository>();
            mConfigureDataStore = mServiceProvider.GetPrimaryDataStore();
            var loggerFactory = mServiceProvider.GetService<ILoggerFactory>();
            // The logger is used only by HandleError, and only to record exceptions.
            mLogger = loggerFactory.CreateLogger( "DorbelioSetupServer" );
        }

        #region "Public Members"
        /// <summary>
        /// GetIoLibVersion method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void GetDorbelioVersion( RequestContext context )
        {
            // The try spans the whole handler, so an exception while reading the request or the
            // store becomes an error reply through HandleError instead of escaping to the caller.
            try
            {
                // With no context there is nowhere to send a reply or an error, so the call ends
                // without output.
                if ( context == null ) return;
                var data = context.GetData<MetaDictionary>();
                string errorMessage = string.Empty;

                // Only the presence of the key is tested here; its value then selects which
                // version style is returned.
                if ( data[ "dorbelioVersion" ] != null )
                {
                    DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles enumVal = DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles.CURRENT_STYLE;
                    // Enum.TryParse overwrites the initial value, and on an unparsable string it
                    // sets the enum's default (zero) value. Its boolean result is not checked, so
                    // a bad name still produces a reply. Example: "LEGACY_STYLE" selects the
                    // CurrentVersionLegacy key.
                    Enum.TryParse( data[ "dorbelioVersion" ].ToString(), out enumVal );
                    // GetNonConfigData returns null only when the service provider is null; that
                    // is the case reported as "No data received from data store."
                    var config = GetNonConfigData();
                    if ( config != null )
                    {
                        var returnValue = string.Empty;
                        // Each style maps to its own key in the Dorbelio info section. A value
                        // matching none of the three cases leaves the reply as an empty string
                        // rather than raising an error.
                        switch ( enumVal )
                        {
                            case DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles.CURRENT_STYLE:
                                returnValue = config.GetDorbelioInfo( "CurrentVersion", string.Empty );
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles.LEGACY_STYLE:
                                returnValue = config.GetDorbelioInfo( "CurrentVersionLegacy", string.Empty );
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles.NUMERIC_STYLE:
                                returnValue = config.GetDorbelioInfo( "CurrentVersionNumber", string.Empty );
                                break;
                            default:
                                break;
                        }
                        var response = new MetaDictionary();
                        // The answer goes back under the same key the request used, so the caller
                        // reads it by that name.
                        response[ "dorbelioVersion" ] = returnValue;
                        context.Response( response );
                    }
                    else
                    {
                        errorMessage = "No data received from data store.";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                // Failures are gathered in errorMessage and reported once here. Success paths
                // leave it empty, so a reply and an error are not both sent.
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No version information." );
            }
        }

        /// <summary>
        /// GetIoLibPath method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void GetDorbelioPath( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var data = context.GetData<MetaDictionary>();
                string errorMessage = string.Empty;

                // Same request shape as the version handler; here the key's value names a
                // DorbelioDirectory member, parsed the same way with its result unchecked.
                if ( data[ "dorbelioPath" ] != null )
                {
                    DorbelioSetupSharedCommomDefinitions.DorbelioDirectory enumVal = DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.INSTALL;
                    Enum.TryParse( data[ "dorbelioPath" ].ToString(), out enumVal );
                    // The store is read again on every request, so directory changes in the
                    // non-config data show up without restarting this provider.
                    var config = GetNonConfigData();
                    if ( config != null )
                    {
                        var returnValue = string.Empty;
                        switch ( enumVal )
                        {
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.INSTALL:
                                // INSTALL, INSTALL_32 and DATA return stored values unchanged. The
                                // remaining cases build a path from a base directory.
                                returnValue = config.GetDorbelioInfo( "BaseDir", string.Empty );
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.INSTALL_32:
                                returnValue = config.GetDorbelioInfo( "BaseDir32", string.Empty );
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.DATA:
                                returnValue = config.GetDorbelioInfo( "DataDir", string.Empty );
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.BIN:
                                // Subfolders are formed by appending a backslash-terminated name
                                // to the base directory, so the result is correct only if BaseDir
                                // ends with a separator. Example: BaseDir "C:\X\" gives
                                // "C:\X\bin\".
                                returnValue = config.GetDorbelioInfo( "BaseDir", string.Empty ) + "bin\\";
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.BIN_32:
                                // The 32-bit variants apply the same concatenation to BaseDir32
                                // instead of BaseDir.
                                returnValue = config.GetDorbelioInfo( "BaseDir32", string.Empty ) + "bin\\";
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.DRIVERS:
                                returnValue = config.GetDorbelioInfo( "BaseDir", string.Empty ) + "drivers\\";
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.DRIVERS_32:
                                returnValue = config.GetDorbelioInfo( "BaseDir32", string.Empty ) + "drivers\\";
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.INTFCFG:
                                // INTFCFG and both custom agent folders exist only under BaseDir;
                                // none of the cases derives them from BaseDir32.
                                returnValue = config.GetDorbelioInfo( "BaseDir", string.Empty ) + "intfcfg\\";
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.CUSTOMIOAGENTS:
                                returnValue = config.GetDorbelioInfo( "BaseDir", string.Empty ) + "CustomIoAgents\\";
                                break;
                            case DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.CUSTOMUIAGENTS:
                                returnValue = config.GetDorbelioInfo( "BaseDir", string.Empty ) + "CustomUiAgents\\";
                                break;
                            // A directory value outside the listed cases replies with an empty
                            // string, not an error.
                            default:
                                break;
                        }
                        var response = new MetaDictionary();
                        response[ "dorbelioPath" ] = returnValue;
                        context.Response( response );
                    }
                    else
                    {
                        errorMessage = "No data received from data store.";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// GetSpecificNonConfigKeyValue method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void GetSpecificNonConfigKeyValue( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var data = context.GetData<MetaDictionary>();
                string errorMessage = string.Empty;

                if ( data[ "GetSpecificNonConfigKey" ] != null )
                {
                    // The value is read with an "as string" cast and then trimmed. A non-string
                    // value becomes null, Trim throws, and the catch turns that into an error
                    // reply.
                    var keyName = ( data[ "GetSpecificNonConfigKey" ] as string ).Trim();
                    var config = GetNonConfigData();
                    if ( config != null )
                    {
                        var returnValue = string.Empty;
                        // The request names are mapped to store keys, for example
                        // "GetDiscoveryServiceName" to "DiscoveryServiceName". Matching is
                        // case-sensitive after trimming, and an unlisted name yields an
                        // empty-string reply.
                        switch ( keyName )
                        {
                            case "GetDiscoveryServiceName":
                                returnValue = config.GetDorbelioInfo( "DiscoveryServiceName", string.Empty );
                                break;
                            case "GetConnectionExpertUiName":
                                returnValue = config.GetDorbelioInfo( "ConnectionExpertUiName", string.Empty );
                                break;
                            default:
                                break;
                        }
                        var response = new MetaDictionary();
                        // The reply reuses the request key, like the version and path handlers.
                        response[ "GetSpecificNonConfigKey" ] = returnValue;
                        context.Response( response );
                    }
                    else
                    {
                        errorMessage = "No data received from data store.";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No version information." );
            }
        }

        /// <summary>
        /// IsInterfacePresent method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void IsInterfacePresent( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var data = context.GetData<MetaDictionary>();
                string errorMessage = string.Empty;

                // The exact key string is required in the request and is reused in the reply, so
                // clients must spell it the same way in both directions.
                if ( data[ "IsInterfacePersent" ] != null )
                {
                    // The trimmed value is treated as a regular-expression pattern, not as a
                    // literal interface name.
                    var targetInterface = ( data[ "IsInterfacePersent" ] as string ).Trim();
                    if ( mInstrumentRepository != null )
                    {
                        // Asks the repository for its interfaces on each request, so the answer
                        // reflects the repository's current contents.
                        var interfaceElements = mInstrumentRepository.GetInterfaces();
                        bool result = false;
                        foreach ( var interfaceElement in interfaceElements )
                        {
                            // Regex.IsMatch searches anywhere in the VISA interface id and ignores
                            // case. "gpib" matches "GPIB0", and "TCPIP" matches "TCPIP0" as well
                            // as "TCPIP1". Metacharacters in the request keep their regex meaning,
                            // and an invalid pattern throws into the catch.
                            result = Regex.IsMatch( ( interfaceElement as ModelInterface ).VisaInterfaceId, targetInterface, RegexOptions.IgnoreCase );
                            // The loop stops at the first match. With no interfaces at all, result
                            // stays false and false is returned.
                            if ( result == true )
                            {
                                break;
                            }
                        }

                        var response = new MetaDictionary();
                        // The reply carries a boolean rather than a string, unlike the
                        // store-backed handlers.
                        response[ "IsInterfacePersent" ] = result;
                        context.Response( response );
                    }
                    else
                    {
                        errorMessage = "No Model Information.";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// RemoteIoServerControl method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void RemoteIoServerControl( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var data = context.GetData<MetaDictionary>();
                string errorMessage = string.Empty;

                if ( data[ "RemoteIoServer_AutoStart" ] != null )
                {
                    // Direct cast: a value that is not a boxed bool throws InvalidCastException,
                    // which the catch reports as an error.
                    bool autoStart = ( bool ) data[ "RemoteIoServer_AutoStart" ];
                    if ( mInstrumentRepository != null )
                    {
                        // Picks the first interface whose AgentName is "IoAgentRemoteIoServer" and
                        // converts it with As<ModelInterfaceRemoteIoServer>.
                        var remoteIoServerInterface = mInstrumentRepository.GetInterfaces().Where( e => e.AgentName.Equals( "IoAgentRemoteIoServer" ) ).FirstOrDefault().As<ModelInterfaceRemoteIoServer>();
                        if ( remoteIoServerInterface != null )
                        {
                            // The flag is set on the element the repository returned. Verify is
                            // then what passes the change to the discovery engine.
                            remoteIoServerInterface.AutoStart = autoStart;

                            if ( mDiscoveryEngine != null )
                            {
                                mDiscoveryEngine.Verify( remoteIoServerInterface );
                                var response = new MetaDictionary();
                                // The reply reports true whatever value was requested, acting as a
                                // success marker rather than echoing the new setting.
                                response[ "RemoteIoServer_AutoStart" ] = true;
                                context.Response( response );
                            }
                        }
                    }
                    else
                    {
                        errorMessage = "No Model Information.";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// AddOrUpdateAlias method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void AddOrUpdateAlias( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                // Viewed as Dictionary<string, object> for indexed reads. A missing key throws
                // KeyNotFoundException, which the catch turns into an error reply.
                var dicData = context.GetData<MetaDictionary>() as Dictionary<string, object>;
                string errorMessage = string.Empty;
                var visaAddress = dicData[ "AddOrUpdateAlias_VisaAddressKey" ] as string;
                // The SICL address is optional: it is not validated and may be stored as null.
                var siclAddress = dicData[ "AddOrUpdateAlias_SiclAddressKey" ] as string;
                var aliasName = dicData[ "AddOrUpdateAlias_AliasNameKey" ] as string;
                // Both the alias name and the VISA address must be non-empty; otherwise the
                // request is rejected as missing data.
                if ( !string.IsNullOrEmpty( aliasName ) && !string.IsNullOrEmpty( visaAddress ) )
                {
                    // The alias repository is resolved per request, so a provider without one is
                    // reported as "No Alias Information".
                    var aliasRepository = mServiceProvider.GetService<IAliasRepository>();
                    if ( aliasRepository != null )
                    {
                        // An update is done as delete-then-add. An existing alias with this name
                        // is removed from the repository and the data store before the new one is
                        // created, so this path leaves a single alias of that name.
                        var alias = aliasRepository.GetVisaAliasByAliasName( aliasName );
                        if ( alias != null )
                        {
                            aliasRepository.DeleteVisaAlias( alias );
                            mConfigureDataStore.DeleteAlias( alias );
                        }

                        // The alias is built fresh from the request, so values on the replaced
                        // alias that are not set here are not carried over.
                        var newAlias = new ModelVisaAlias();
                        newAlias.Name = aliasName;
                        newAlias.VisaTarget = visaAddress;
                        newAlias.SiclTarget = siclAddress;
                        aliasRepository.AddVisaAlias( newAlias );
                        // Added to the repository first and then persisted to the data store, the
                        // same order used for deletion.
                        mConfigureDataStore.AddVisaAliasToDataStore( newAlias );

                        var response = new MetaDictionary();
                        // An empty MetaDictionary is the success reply; there is no payload to
                        // return.
                        context.Response( response );
                    }
                    else
                    {
                        errorMessage = "No Alias Information";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// RemoveAlias method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void RemoveAlias( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var data = context.GetData<MetaDictionary>();
                string errorMessage = string.Empty;
                // The value is read with an "as string" cast, so a non-string value becomes null
                // and is rejected as missing data.
                var aliasName = data[ "RemoveAlias_AliasNameKey" ] as string;
                if ( !string.IsNullOrEmpty( aliasName ) )
                {
                    var aliasRepository = mServiceProvider.GetService<IAliasRepository>();
                    if ( aliasRepository != null )
                    {
                        // An unknown alias name is not an error: nothing is deleted, and the empty
                        // success reply is still sent.
                        var alias = aliasRepository.GetVisaAliasByAliasName( aliasName );
                        if ( alias != null )
                        {
                            aliasRepository.DeleteVisaAlias( alias );
                            // Deletion mirrors AddOrUpdateAlias: repository first, then the data
                            // store.
                            mConfigureDataStore.DeleteAlias( alias );
                        }

                        var response = new MetaDictionary();
                        context.Response( response );
                    }
                    else
                    {
                        errorMessage = "No Alias Information";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// GetAllAliases method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void GetAllAliases( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var data = context.GetData<MetaDictionary>();
                string errorMessage = string.Empty;
                // Only the key's presence is checked; its value is ignored.
                if ( data[ "GetAllAliasesKey" ] != null )
                {
                    var aliasRepository = mServiceProvider.GetService<IAliasRepository>();
                    if ( aliasRepository != null )
                    {
                        // Only alias names are returned, in the order the repository yields them.
                        // Targets are not included.
                        var aliases = aliasRepository.GetVisaAliases();
                        var aliasNames = new List<string>();
                        foreach ( var alias in aliases )
                        {
                            aliasNames.Add( alias.Name );
                        }

                        var response = new MetaDictionary();
                        // The reply is a List<string> under the request key; an empty repository
                        // gives an empty list.
                        response[ "GetAllAliasesKey" ] = aliasNames;
                        context.Response( response );
                    }
                    else
                    {
                        errorMessage = "No Alias Information";
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// SetAttribute method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void SetAttribute( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var dicData = context.GetData<MetaDictionary>() as Dictionary<string, object>;
                string errorMessage = string.Empty;
                // All three values are read with indexers before any validation, so a request
                // missing one of these keys fails in the catch rather than with "No requested data
                // received."
                var visaAddress = dicData[ "SetAttribute_VisaAddressKey" ] as string;
                var attributeName = dicData[ "SetAttribute_AttributeNameKey" ] as string;
                var value = dicData[ "SetAttribute_ValueKey" ];
                // The attribute name and value are required together; the VISA address is tested
                // separately below.
                if ( !string.IsNullOrEmpty( attributeName ) && value != null )
                {
                    if ( !string.IsNullOrEmpty( visaAddress ) )
                    {
                        if ( mInstrumentRepository != null )
                        {
                            // Looks up the model element whose VISA name equals the given address.
                            var modelElement = mInstrumentRepository.FindByVisaName( visaAddress );
                            if ( modelElement != null )
                            {
                                // The change is made on a clone, and only the clone goes to
                                // Verify, so this method does not alter the repository's element
                                // itself.
                                var newElement = modelElement.Clone();
                                // Public instance properties are matched by name ignoring case, so
                                // "autostart" finds AutoStart. An unknown name leaves property
                                // null, and the following access throws into the catch.
                                var property = newElement.GetType().GetProperty( attributeName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance );
                                if ( property.CanWrite )
                                {
                                    // Convert.ChangeType coerces the incoming value to the
                                    // property's type, for example the string "true" to bool or a
                                    // long 5 to int. A value that cannot convert throws and is
                                    // reported as an error.
                                    property.SetValue( newElement, Convert.ChangeType( value, property.PropertyType ) );
                                    if ( mDiscoveryEngine != null )
                                    {
                                        mDiscoveryEngine.Verify( newElement );
                                        var response = new MetaDictionary();
                                        // A bare object serves as a success marker; the new value
                                        // is not echoed back.
                                        response[ "SetAttribute_ValueKey" ] = new object();
                                        context.Response( response );
                                    }
                                }
                                else
                                {
                                    errorMessage = "The attribute is read only";
                                }
                            }
                        }
                        else
                        {
                            errorMessage = "No Model Information.";
                        }
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// GetAttribute method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void GetAttribute( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var dicData = context.GetData<MetaDictionary>() as Dictionary<string, object>;
                string errorMessage = string.Empty;
                // Both keys are read before validation, so a missing key throws into the catch.
                var visaAddress = dicData[ "GetAttribute_VisaAddressKey" ] as string;
                var attributeName = dicData[ "GetAttribute_AttributeNameKey" ] as string;
                if ( !string.IsNullOrEmpty( attributeName ) )
                {
                    if ( !string.IsNullOrEmpty( visaAddress ) )
                    {
                        if ( mInstrumentRepository != null )
                        {
                            var modelElement = mInstrumentRepository.FindByVisaName( visaAddress );
                            if ( modelElement != null )
                            {
                                // Same case-insensitive public-instance lookup as SetAttribute; an
                                // unknown name leaves property null and ends in the catch.
                                var property = modelElement.GetType().GetProperty( attributeName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance );
                                if ( property.CanRead )
                                {
                                    var response = new MetaDictionary();
                                    // The value is read directly from the repository's element,
                                    // since nothing is changed, and is returned without any type
                                    // conversion.
                                    response[ "GetAttribute_ValueKey" ] = property.GetValue( modelElement );
                                    context.Response( response );
                                }
                                else
                                {
                                    errorMessage = "The attribute is not readable";
                                }
                            }
                        }
                        else
                        {
                            errorMessage = "No Model Information.";
                        }
                    }
                }
                else
                {
                    errorMessage = "No requested data received.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        /// <summary>
        /// AddLocalhostLanDevice method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        public void AddLocalhostLanDevice( RequestContext context )
        {
            try
            {
                if ( context == null ) return;
                var dicData = context.GetData<MetaDictionary>() as Dictionary<string, object>;
                string errorMessage = string.Empty;
                // Each field is read with an "as string" cast, so non-string values become null.
                var remoteName = dicData[ "AddLocalhostLanDevice_RemoteNameKey" ] as string;
                string manufacturer = dicData[ "AddLocalhostLanDevice_ManufacturerKey" ] as string;
                string modelNumber = dicData[ "AddLocalhostLanDevice_ModelNumberKey" ] as string;
                string serialNumber = dicData[ "AddLocalhostLanDevice_SerialNumberKey" ] as string;
                // Model number, serial number and firmware revision are trimmed later without null
                // checks, so each must be present as a string or the request fails in the catch.
                string firmwareRevision = dicData[ "AddLocalhostLanDevice_FirmwareRevisionKey" ] as string;

                // Defaults: "inst" is the VXI-11 name prefix, "hislip" the HiSLIP prefix, 5025 the
                // starting socket port. New or updated devices are marked as favorites.
                string hislipAddressDefault = "inst";
                string hislipRemoteNameDefault = "hislip";
                int socketPortDefault = 5025;
                bool favoriteConnection = true;

                // An empty manufacturer is replaced with a fixed default name before the device is
                // built.
                if ( string.IsNullOrEmpty( manufacturer ) )
                {
                    manufacturer = "Keysight Technologies";
                }
                
                if ( string.IsNullOrEmpty( remoteName ) && string.IsNullOrEmpty( manufacturer ) && string.IsNullOrEmpty( modelNumber )
                   && string.IsNullOrEmpty( serialNumber ) )
                {
                    errorMessage = "No requested data received.";
                    if ( errorMessage != string.Empty )
                    {
                        HandleError( context, null, errorMessage );
                    }
                    return;
                }

                // Normalises bare names: empty or exactly "inst" (any case) becomes "inst0", and
                // exactly "hislip" becomes "hislip0". Names such as "inst1", "hislip2" or "5025"
                // pass through unchanged.
                if ( string.IsNullOrEmpty( remoteName ) || remoteName.Equals( hislipAddressDefault, StringComparison.InvariantCultureIgnoreCase ) )
                {
                    remoteName = hislipAddressDefault + "0";
                }
                else if ( remoteName.Equals( hislipRemoteNameDefault, StringComparison.InvariantCultureIgnoreCase ) )
                {
                    remoteName = hislipRemoteNameDefault + "0";
                }

                // create LAN device
                var deviceTcpip = new ModelDeviceTcpip();
                // Marked as statically defined with auto-identify off, so the given identity
                // fields are used as-is. The host is always localhost.
                deviceTcpip.StaticallyDefined = true;
                deviceTcpip.FavoriteConnection = favoriteConnection;
                deviceTcpip.AutoIdentify = false;
                deviceTcpip.HostName = "localhost";
                // The details source is one of the fields compared later when deciding whether an
                // existing device needs updating.
                deviceTcpip.DetailsSource = ModelDeviceTcpip.DetailsSourceSetupApi;

                // The protocol is chosen by case-sensitive substring, testing "inst" before
                // "hislip". "inst0" gives VXI11, and "hislip0" gives HISLIP on the fixed port
                // 4880.
                if ( remoteName.Contains( hislipAddressDefault ) )
                {
                    deviceTcpip.RemoteName = remoteName;
                    deviceTcpip.Protocol = LximDnsBrowserLite.LxiMdnsServiceType.VXI11.ToString();
                }
                else if ( remoteName.Contains( hislipRemoteNameDefault ) )
                {
                    deviceTcpip.RemoteName = remoteName;
                    deviceTcpip.Protocol = LximDnsBrowserLite.LxiMdnsServiceType.HISLIP.ToString();
                    deviceTcpip.Port = 4880;
                }
                else
                {
                    int  socketPort = socketPortDefault;
                    // The remaining names are parsed as a port number; "5025" gives SOCKET on port
                    // 5025. A name that is neither numeric nor prefixed leaves Protocol, Port and
                    // RemoteName unset on the device.
                    bool converted = Int32.TryParse(remoteName, out socketPort);
                    if ( converted == true )
                    {
                        deviceTcpip.Protocol = LximDnsBrowserLite.LxiMdnsServiceType.SOCKET.ToString();
                        deviceTcpip.Port = socketPort;
                    }
                }
                // Trimmed values are stored so that the comparison with an existing device below
                // ignores surrounding whitespace in the request.
                deviceTcpip.Manufacturer = manufacturer.Trim();
                deviceTcpip.ModelNumber = modelNumber.Trim();
                deviceTcpip.SerialNumber = serialNumber.Trim();
                deviceTcpip.FirmwareRevision = firmwareRevision.Trim();

                if ( mInstrumentRepository != null )
                {
                    ModelDeviceTcpip newElement = null;
                    // Searches existing TCPIP devices for one addressing the same localhost
                    // endpoint. The result decides between add and update.
                    var matchedDevice = FindMatchedLanDevice( deviceTcpip );

                    if ( matchedDevice == null )
                    {
                        deviceTcpip.Failed = false;
                        // A new device is flagged as verified and not failed before it is handed
                        // to the discovery engine.
                        deviceTcpip.Verified = true;

                        // Attached under the first interface whose VISA name matches "TCPIP0". If
                        // there is none, the device keeps no parent.
                        var lan0_interface = mInstrumentRepository.GetInterfaces().Where( e => e.VisaNameMatches( "TCPIP0" ) ).FirstOrDefault();
                        if ( lan0_interface != null )
                        {
                            deviceTcpip.Parent = lan0_interface;
                            deviceTcpip.ParentId = lan0_interface.PersistentId;
                        }
                        // A clone is passed on rather than the local object.
                        newElement = deviceTcpip.Clone() as ModelDeviceTcpip;
                    }
                    else
                    {
                        // Only the descriptive and flag fields are compared, because protocol,
                        // host, remote name and port already matched in FindMatchedLanDevice.
                        bool diffFound = ( !matchedDevice.Manufacturer.Equals( deviceTcpip.Manufacturer ) ) ||
                                         ( !matchedDevice.ModelNumber.Equals( deviceTcpip.ModelNumber ) ) ||
                                         ( !matchedDevice.SerialNumber.Equals( deviceTcpip.SerialNumber ) ) ||
                                         ( !matchedDevice.FirmwareRevision.Equals( deviceTcpip.FirmwareRevision ) ) ||
                                         ( !matchedDevice.StaticallyDefined.Equals( deviceTcpip.StaticallyDefined ) ) ||
                                         ( !matchedDevice.FavoriteConnection.Equals( deviceTcpip.FavoriteConnection ) ) ||
                                         ( !matchedDevice.AutoIdentify.Equals( deviceTcpip.AutoIdentify ) ) ||
                                         ( !matchedDevice.DetailsSource.Equals( deviceTcpip.DetailsSource ) );

                        // When nothing differs, newElement stays null and Verify is skipped, but
                        // the success reply is still sent below.
                        if ( diffFound == true )
                        {
                            // The update is applied to a clone of the matched device. This keeps
                            // its identity, parent and connection fields while replacing the
                            // descriptive fields from the request.
                            var clonedObj = matchedDevice.Clone() as ModelDeviceTcpip;
                            clonedObj.Manufacturer = deviceTcpip.Manufacturer;
                            clonedObj.ModelNumber = deviceTcpip.ModelNumber;
                            clonedObj.SerialNumber = deviceTcpip.SerialNumber;
                            clonedObj.FirmwareRevision = deviceTcpip.FirmwareRevision;
                            clonedObj.StaticallyDefined = deviceTcpip.StaticallyDefined;
                            clonedObj.FavoriteConnection = deviceTcpip.FavoriteConnection;
                            clonedObj.AutoIdentify = deviceTcpip.AutoIdentify;
                            clonedObj.DetailsSource = deviceTcpip.DetailsSource;

                            clonedObj.Failed = false;
                            clonedObj.Verified = true;
                            newElement = clonedObj;
                        }
                    }
                    // Verify runs only for a new device or a changed one, so repeating an
                    // identical request leaves the model untouched.
                    if ( mDiscoveryEngine != null && newElement != null )
                    {
                        mDiscoveryEngine.Verify( newElement );
                    }
                    var response = new MetaDictionary();
                    // A bare object is the success marker under the request's remote-name key.
                    response[ "AddLocalhostLanDevice_RemoteNameKey" ] = new object();
                    context.Response( response );
                }
                else
                {
                    errorMessage = "No Model Information.";
                }
                if ( errorMessage != string.Empty )
                {
                    HandleError( context, null, errorMessage );
                }
            }
            catch ( Exception ex )
            {
                HandleError( context, ex, "Exception occurred: No path information." );
            }
        }

        #endregion "Public Members"

        #region "Private Functions"
        /// <summary>
        /// HandleError method.
        /// </summary>
        /// <param name="context">RequestContext</param>
        /// <param name="ex">Exception</param>
        /// <param name="errorMessage">Error message string</param>
        private void HandleError( RequestContext context, Exception ex, string errorMessage )
        {
            // Log the error
            if ( ex != null )
            {
                // Only exceptions are logged. Validation messages passed with a null exception go
                // to the client without a log entry.
                mLogger.LogError( ex.Message + Environment.NewLine + ex.StackTrace );
            }

            // Tell the client something went wrong.
            if ( context != null )
            {
                // A null payload with a message is how an error reaches the client; every failure
                // path in the handlers ends here.
                context.Response( null, errorMessage );
            }
        }

        private NonconfigData GetNonConfigData()
        {
            NonconfigData config = null;
            if ( mServiceProvider != null )
            {
                // The store is resolved and read on each call rather than cached, so every request
                // sees the current NonconfigData.
                config = ( mServiceProvider.GetService<INonconfigDataStore>() ).GetNonconfigData();
            }
            return config;
        }

        private ModelDeviceTcpip FindMatchedLanDevice( ModelDeviceTcpip element )
        {
            // Keeps only ModelDeviceTcpip devices, tests each against the candidate, and returns
            // the first equivalent one, or null if none matches.
            var matchedDevice = mInstrumentRepository.GetDevices()
                                                     .Where( e => e is ModelDeviceTcpip && IsEquivalentLocalhostLanDevice( e as ModelDeviceTcpip, element ) )
                                                     .Select( e => e as ModelDeviceTcpip )
                                                     .FirstOrDefault();
            return matchedDevice;
        }

        private bool IsEquivalentLocalhostLanDevice( ModelDeviceTcpip element, ModelDeviceTcpip element2 )
        {
            bool result = false;
            // A null on either side counts as not equivalent.
            if ( element == null || element2 == null )
            {
                return result;
            }

            // Protocol and host name must match exactly with case-sensitive Equals before any
            // protocol-specific fields are compared.
            result = element.Protocol.Equals( element2.Protocol ) && element.HostName.Equals( element2.HostName );
            if ( result == true )
            {
                LximDnsBrowserLite.LxiMdnsServiceType enumVal = LximDnsBrowserLite.LxiMdnsServiceType.VXI11;

                // The protocol string must parse as an LxiMdnsServiceType name; if it does not,
                // the devices are treated as different even when protocol and host matched.
                if ( Enum.TryParse( element.Protocol, out enumVal ) )
                {
                    switch ( enumVal )
                    {
                        case LximDnsBrowserLite.LxiMdnsServiceType.VXI11:
                            // VXI11 devices are identified by remote name only, so "inst0" and
                            // "inst1" on localhost are separate devices.
                            result = result && element.RemoteName.Equals( element2.RemoteName );
                            break;
                        case LximDnsBrowserLite.LxiMdnsServiceType.HISLIP:
                            // HISLIP compares both remote name and port.
                            result = result && element.RemoteName.Equals( element2.RemoteName ) && element.Port.Equals( element2.Port );
                            break;
                        case LximDnsBrowserLite.LxiMdnsServiceType.SOCKET:
                            // SOCKET ignores the remote name. Two localhost socket devices on port
                            // 5025 are the same device however they were named.
                            result = result && element.Port.Equals( element2.Port );
                            break;
                        default:
                            // Any other parsed service type compares both remote name and port.
                            result = result && element.RemoteName.Equals( element2.RemoteName ) && element.Port.Equals( element2.Port );
                            break;
                    }
                }
                else
                {
                    return false;
                }
            }
            return result;
        }
        #endregion "Private Functions"

        #region "IApiProvider Implementation"
        /// <summary>
        /// Binds each public handler to a string method name in the API repository; clients invoke
        /// the handlers by these names. The version and path handlers are registered under names
        /// prefixed "DorbelioSetup", and every name ends in "_Method".
        /// </summary>
        public void Register( IApiRepository repository )
        {
            repository.Register( "DorbelioSetupGetDorbelioVersion_Method", ( context ) =>
            {
                this.GetDorbelioVersion( context );
            } );
            repository.Register( "DorbelioSetupGetDorbelioPath_Method", ( context ) =>
            {
                this.GetDorbelioPath( context );
            } );
            repository.Register( "IsInterfacePresent_Method", ( context ) =>
            {
                this.IsInterfacePresent( context );
            } );
            repository.Register( "RemoteIoServerControl_Method", ( context ) =>
            {
                this.RemoteIoServerControl( context );
            } );
            repository.Register( "AddOrUpdateAlias_Method", ( context ) =>
            {
                this.AddOrUpdateAlias( context );
            } );
            repository.Register( "RemoveAlias_Method", ( context ) =>
            {
                this.RemoveAlias( context );
            } );
            repository.Register( "GetAllAliases_Method", ( context ) =>
            {
                this.GetAllAliases( context );
            } );
            repository.Register( "SetAttribute_Method", ( context ) =>
            {
                this.SetAttribute( context );
            } );
            repository.Register( "GetAttribute_Method", ( context ) =>
            {
                this.GetAttribute( context );
            } );
            repository.Register( "AddLocalhostLanDevice_Method", ( context ) =>
            {
                this.AddLocalhostLanDevice( context );
            } );
            repository.Register( "GetSpecificNonConfigKeyValue_Method", ( context ) =>
            {
                this.GetSpecificNonConfigKeyValue( context );
            } );
        }
        #endregion "IApiProvider Implementation"
    }
}
