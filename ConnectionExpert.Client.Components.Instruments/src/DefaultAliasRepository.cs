/*
 * Keeps an in-memory map from alias name to RawAliasModel, filled by Register and by
 * "Ace-AliasUpdated" notifications subscribed to in the constructor. Each notification updates the
 * address of a model already held, in place, or registers a new one. Aliases missing from a
 * notification stay in the map. Each access locks the map, and the query methods return list
 * copies taken inside the lock.
 */
namespace ConnectionExpert.Client.Components.Instruments {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Connectivity.Common;
	using ConnectionExpert.DataContracts;
	using ConnectionExpert.Framework;
	using Microsoft.Practices.Prism.PubSubEvents;

	public class DefaultAliasRepository : IAliasRepository {
		private readonly ILogger mLogger;
		private readonly ICommunicationClient mClient;
		private readonly IEventAggregator mEventAggregator;
        private IDictionary<string, RawAliasModel> mRepository = new Dictionary<string, RawAliasModel>();
        public DefaultAliasRepository(ILoggerFactory loggerFactory, ICommunicationClient client, IEventAggregator eventAggregator) {
			mLogger = loggerFactory.CreateLogger<DefaultAliasRepository>();
			mClient = client;
			mEventAggregator = eventAggregator;
			mClient.Subscribe("Ace-AliasUpdated", (topic, body) => {
				UpdateAliases(body);
			});
		}

		private void UpdateAliases(IResponseBody body) {
			IMetaDictionary d = body.GetMetadata();
			MetaDictionary visaAliases = d.GetMetadata("AliasVisaAliases");
			d.GetMetadata("AliasSiclAliases");
			// Only the VISA alias table is walked; each key is an alias name and its property
			// value is the address string.
			foreach (KeyValuePair<string, object> alias in visaAliases) {
				string aliasName = alias.Key;
				string address = visaAliases.GetProperty<string>(aliasName);
				RawAliasModel model;
				if (TryGet(aliasName, out model)) {
					// The existing model object is changed in place, so callers that already hold
					// it see the new address.
					if (model.Address != address) {
						model.Address = address;
					}
				} else {
					Register(new RawAliasModel(aliasName, address));
				}
			}
		}

		public IAliasRepository Clear() {
			lock (mRepository) {
				mRepository.Clear();
			}
			return this;
		}

		public IEnumerable<RawAliasModel> GetAliases(string visaAddress) {
			IEnumerable<RawAliasModel> r = Enumerable.Empty<RawAliasModel>();
			lock (mRepository) {
				// Matching uses exact string equality: with A and B on "GPIB0::5::INSTR" and C
				// elsewhere, GetAliases("GPIB0::5::INSTR") returns A and B.
				r=mRepository.Values.GroupBy(@alias => @alias.Address).Where(group => group.Key == visaAddress).
					SelectMany(group => group.Select(@alias => @alias)).ToList();
			}
			return r;
		}

		public IEnumerable<RawAliasModel> GetAllAliases() {
			IEnumerable<RawAliasModel> r = Enumerable.Empty<RawAliasModel>();
			lock (mRepository){
				r=mRepository.Values.ToList();
			}
			return r;
		}

		public IAliasRepository Register(params RawAliasModel[] aliases) {
			if (null == aliases) throw new System.ArgumentNullException("aliases");
			aliases.ForEach((@alias) => {
				lock (mRepository) {
					// Keyed by Name, so registering a duplicate name replaces the earlier model.
					mRepository[@alias.Name] = @alias;
				}
			});
			return this;
		}

		public IAliasRepository Remove(params RawAliasModel[] aliases) {
			if (null == aliases) throw new System.ArgumentNullException("aliases");
			aliases.ForEach((@alias) => {
				lock (mRepository) {
					// Names not present are ignored, because Dictionary.Remove simply returns
					// false.
					mRepository.Remove(@alias.Name);
				}
			});
			return this;

		}

		public bool TryGet(string aliasName, out RawAliasModel @alias) {
			bool result;
			lock (mRepository) {
				result = mRepository.TryGetValue(aliasName, out @alias);
			}
			return result;
		}
	}
}
