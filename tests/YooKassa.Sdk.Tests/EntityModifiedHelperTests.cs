/*
 * Checks the retry helper: an action failing with EntityModifiedException is run again until it
 * succeeds or the retries run out, and any other exception reaches the caller after the first
 * call.
 */
using System;
using Resto.Front.Api.Exceptions;
using Xunit;
using YooKassa.Sdk.Helpers;

namespace YooKassa.Sdk.Tests
{
    public class EntityModifiedHelperTests
    {
        [Fact]
        public void Only_an_entity_modified_failure_is_retried_and_the_last_reaches_the_caller()
        {
            var calls = 0;
            EntityModifiedHelper.RetryIfEntityModified(() => { if (++calls < 3) throw new EntityModifiedException("changed"); });
            Assert.Equal(3, calls);

            calls = 0;
            // With 2 retries the action runs three times, once plus two retries, and the third
            // failure is rethrown.
            Assert.Throws<EntityModifiedException>(() => EntityModifiedHelper.RetryIfEntityModified(() => { calls++; throw new EntityModifiedException("changed"); }, 2));
            Assert.Equal(3, calls);

            calls = 0;
            // Any other exception is not retried.
            Assert.Throws<InvalidOperationException>(() => EntityModifiedHelper.RetryIfEntityModified(() => { calls++; throw new InvalidOperationException(); }));
            Assert.Equal(1, calls);
        }
    }
}
