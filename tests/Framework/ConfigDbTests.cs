/*
 * Checks how the configuration database builds a module's parameters and the engine's log level
 * from tables seeded through TestDb.Open.
 */
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests.Framework
{
    public class ConfigDbTests
    {
        [Fact]
        public void ModuleParamsOverrideTheDefaults()
        {
            var db = TestDb.Open(
                "insert into info values ('engine_uid', '11111111-2222-3333-4444-555555555555', '')",
                "insert into param_default values ('translator', '*', 'ack_delay', '0', '')",
                "insert into param_default values ('translator', 'Passthrough', 'log_level', 'Info', '')",
                "insert into param_default values ('translator', 'Other', 'mode', 'x', '')",
                "insert into param_default values ('connector', '*', 'port_number', '1', '')",
                "insert into param values ('A', 'ack_delay', '250', '')",
                "insert into param values ('B', 'ack_delay', '7', '')");

            // For translator "Passthrough" in module A, the result has A's own ack_delay "250" in
            // place of the '*' default "0". It also has Passthrough's log_level and the engine_uid
            // from info. Defaults for the name 'Other', for type connector, and module B's value
            // are all left out.
            xParamDictionary p = db.ReadParams("translator", "Passthrough", "A");

            Assert.Equal("250", p["ack_delay"]);
            Assert.Equal("Info", p["log_level"]);
            Assert.False(p.ContainsKey("mode"));
            Assert.False(p.ContainsKey("port_number"));
            Assert.Equal("11111111-2222-3333-4444-555555555555", p["engine_uid"]);
        }

        [Fact]
        public void EngineLogLevelSetInParamOverridesTheDefault()
        {
            var db = TestDb.Open(
                "insert into param_default values ('system', '*', 'log_level', 'Info', '')",
                "insert into param values ('system', 'log_level', 'Debug', '')");

            // The system log_level in param, Debug, outranks the system default, Info.
            Assert.Equal(LL.Debug, ((IProvideLoggerContext)db).MaxLogLevel);
        }
    }
}
