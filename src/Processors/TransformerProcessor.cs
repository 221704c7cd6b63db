/*
 * Turns a scanned QR string into a token using the first registered transformer that accepts it,
 * so transformer order decides which one wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using YooKassa.Sdk.Interfaces;

namespace YooKassa.Sdk.Processors
{
    public class TransformerProcessor
    {
        private readonly IEnumerable<IStringTransformer> _transformers;

        public TransformerProcessor(IEnumerable<IStringTransformer> transformers)
        {
            _transformers = transformers;
        }


        public string Process(string input)
        {
            try
            {
                var transformer = _transformers.FirstOrDefault(t => t.CanProcess(input))
                                  ?? throw new InvalidOperationException("Unknown QR payload");
                var parsed = transformer.Convert(input);
                return transformer.Revert(parsed);
            }
            catch (Exception e)
            {
                // Any failure, including no matching transformer, is logged and yields an empty
                // string, which callers must treat as no result.
                PluginContext.Log.Error(e.Message, e);
                return string.Empty;
            }
        }
    }
}
