// The protocol's token type is the data store's: one numbering for the store and the wire.
global using DrasaVioTokenType = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenTypes;
// Likewise the OATH algorithm a provisioning request names.
global using DrasaVioTokenAlgorithm = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenAlgorithmType;
