// Most files write Logger.Details without a using of their own.
global using PribeTix.Logging;
