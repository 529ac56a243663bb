// The protocol's token type and OATH algorithm are the data store's; the product's base exception.
global using DrasaVioTokenType = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenTypes;
global using DrasaVioTokenAlgorithm = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenAlgorithmType;
global using DrasaVioException = Melvator.DrasaVio.DrasaVioException;
