// The protocol's token type is the data store's: one numbering for the store and the wire.
global using DrasaVioTokenType = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenTypes;
