/*
 * Exercises how AssetPolicy reads its forwarder_overrides JSON array into Overrides, and how
 * GetOverride looks up a value by ForwarderOverrideType. Each test builds a policy, either with
 * the default constructor or with JsonSerializer.Deserialize on a literal, then checks the list
 * count and the bool and out value that GetOverride gives. Together the cases require that the
 * type field accepts both numbers and upper-case string names. Types that are not recognized fall
 * back to ForwarderOverrideUnspecified, and a type with no entry yields false with an out value of
 * 0.
 */
using System.Text.Json;
using Xunit;
using QuameDor.ApiModels;

namespace Test {
    public class AssetPolicyTests {


        [Fact]
        public void TestOverrides() {
            // A freshly constructed policy must already have a non-null, empty Overrides list, so
            // callers can count or search it without a null check.
            var policy = new AssetPolicy();

            Assert.Empty(policy.Overrides);

            // An empty object has no forwarder_overrides key, and deserialization is expected to
            // keep the default empty list rather than leave Overrides null.
            var json = @"{}";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);
            Assert.NotNull(policy);
            Assert.Empty(policy.Overrides);

            // The JSON key forwarder_overrides fills the Overrides property, and an explicit empty
            // array must give the same result as an absent key.
            json = @"{
            ""forwarder_overrides"": []
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);
            Assert.NotNull(policy);
            Assert.Empty(policy.Overrides);

            int outValue;
            // On a miss GetOverride returns false and sets the out value to 0, so callers must
            // check the bool before trusting the value.
            Assert.False(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out outValue));
            Assert.Equal(0, outValue);

            // The numeric type 3000 is expected to be read as ForwarderOverrideUnspecified rather
            // than fail deserialization, and the entry is still kept in the list.
            json = @"{
            ""forwarder_overrides"": [{""type"" : 3000, ""value"" : 10}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);
            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.ForwarderOverrideUnspecified, out outValue));
            Assert.True(outValue == 10);

            // A string type that matches no known name also falls back to
            // ForwarderOverrideUnspecified, so an unexpected name in the payload does not stop
            // parsing.
            json = @"{
            ""forwarder_overrides"": [{""type"" : ""SOME_UNKNOWN_COMPONENT_OVERRIDES"", ""value"" : 10}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);
            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.ForwarderOverrideUnspecified, out outValue));
            Assert.True(outValue == 10);

            // Numeric types 1 and 2 map to DriverOverrides and ETWOverrides, and each lookup
            // returns only its own entry's value: 10 for the driver entry, 15 for the ETW entry.
            json = @"{
            ""forwarder_overrides"": [{""type"" : 1, ""value"" : 10}, 
                            {""type"" : 2, ""value"" : 15}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);
            Assert.NotNull(policy);
            Assert.Equal(2, policy.Overrides.Count);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out outValue));
            Assert.True(outValue == 10);
            Assert.True(policy.GetOverride(ForwarderOverrideType.ETWOverrides, out outValue));
            Assert.True(outValue == 15);

            // Both duplicate entries are kept, so Count is 2, but GetOverride must return the
            // first entry's value (10), not the later 15; a last-wins lookup would fail this.
            json = @"{
            ""forwarder_overrides"": [{""type"" : 1, ""value"" : 10}, 
                            {""type"" : 1, ""value"" : 15}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);
            Assert.NotNull(policy);
            Assert.Equal(2, policy.Overrides.Count);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out outValue));
            Assert.True(outValue == 10);
        }

        /// <summary>
        /// Covers DriverOverrides lookups; the test expects the stored value back unchanged,
        /// whether it is 1, 3 or 2.
        /// </summary>
        [Fact]
        public void TestKernelDriverOverride() {

            int kernelOverridesActive;
            AssetPolicy policy = new AssetPolicy();
            Assert.False(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out kernelOverridesActive));

            var json = @"{
            ""forwarder_overrides"": [{""type"": 1, ""value"": 1}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out kernelOverridesActive));
            Assert.Equal(1, kernelOverridesActive);

            // The string name DRIVER_OVERRIDES must resolve to the same enum member as the number
            // 1.
            json = @"{
            ""forwarder_overrides"": [{""type"": ""DRIVER_OVERRIDES"", ""value"": 1}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out kernelOverridesActive));
            Assert.Equal(1, kernelOverridesActive);

            json = @"{
            ""forwarder_overrides"": [{""type"" : 1, ""value"": 3}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out kernelOverridesActive));
            Assert.Equal(3, kernelOverridesActive);

            json = @"{
            ""forwarder_overrides"": [{""type"" : 1, ""value"" : 2}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out kernelOverridesActive));
            Assert.Equal(2, kernelOverridesActive);

            // Tests for override returning false - in this case, no override should be provided

            json = @"{
            ""forwarder_overrides"": [{""type"" : 2, ""value"" : 0}]
            }";
            // With only an ETW entry present, the DriverOverrides lookup must miss and report the
            // default 0, so GetOverride matches on type and not on position in the list.
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.False(policy.GetOverride(ForwarderOverrideType.DriverOverrides, out kernelOverridesActive));
            Assert.Equal(0, kernelOverridesActive);

        }

        /// <summary>
        /// Mirrors the driver test for ETWOverrides: the number 2 and the string ETW_OVERRIDES must
        /// both resolve to it, and the stored value (1 or 3) is returned unchanged.
        /// </summary>
        [Fact]
        public void TestEtwOverride() {
            int etwOverrideActive;
            AssetPolicy policy = new AssetPolicy();
            Assert.False(policy.GetOverride(ForwarderOverrideType.ETWOverrides, out etwOverrideActive));

            var json = @"{
            ""forwarder_overrides"": [{""type"": 2, ""value"": 1}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.ETWOverrides, out etwOverrideActive));
            Assert.Equal(1, etwOverrideActive);

            json = @"{
            ""forwarder_overrides"": [{""type"": ""ETW_OVERRIDES"", ""value"": 1}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.ETWOverrides, out etwOverrideActive));
            Assert.Equal(1, etwOverrideActive);

            json = @"{
            ""forwarder_overrides"": [{""type"" : 2, ""value"" : 3}]
            }";
            policy = JsonSerializer.Deserialize<AssetPolicy>(json);

            Assert.NotNull(policy);
            Assert.Single(policy.Overrides);
            Assert.True(policy.GetOverride(ForwarderOverrideType.ETWOverrides, out etwOverrideActive));
            Assert.Equal(3, etwOverrideActive);

        }
    }
}
