/*
 * Builds condition evaluators by instantiating, through reflection, the type named in a
 * definition's TypeStr. Callers get a factory from Get, which runs a static delegate that defaults
 * to this class, so SetFactory replaces the factory for every later caller. Evaluators
 * implementing IConfigFolderConditionEvaluator receive this factory's AppInfo and the definition.
 * When creation throws or yields null, a NullEvaluator that always passes is returned instead.
 */
using System;

namespace SelteRo.Common.Conditions
{
    public class DefaultConditionsFactory : ConfigConditionsFactoryBase
    {
        private AppInfo _appInfo;
        private static Func<AppInfo, IConfigConditionsFactory> _factory = appInfo => new DefaultConditionsFactory(appInfo);

        /// <summary>
        /// Creates a custom factory for the test
        /// </summary>
        /// <param name="factory"></param>
        public static void SetFactory(Func<AppInfo, IConfigConditionsFactory> factory)
        {
            _factory = factory;        
        }

        public static IConfigConditionsFactory Get(AppInfo appInfo)
        {
            return _factory(appInfo);
        }
        
        private DefaultConditionsFactory(AppInfo appInfo)
        {
            _appInfo = appInfo;
        }

        public override IConditionEvaluator GetEvaluator(ConditionDefinition definition)
        {
            return CreateEvaluator<IConditionEvaluator>(definition) ?? new NullEvaluator { Definition = definition };
        }

        public override IPortalConditionEvaluator GetPortalEvaluator(ConditionDefinition definition)
        {
            return CreateEvaluator<IPortalConditionEvaluator>(definition) ?? new NullEvaluator { Definition = definition };
        }

        private T CreateEvaluator<T>(ConditionDefinition definition) where T : class
        {
            try
            {
                // Any exception here, such as an unknown type name, makes this method return null,
                // so the public methods fall back to NullEvaluator.
                var ret = ReflectionUtil.CreateInstance<T>(definition.TypeStr);
                if (ret is IConfigFolderConditionEvaluator ev)
                {
                    ev.AppInfo = _appInfo;
                    ev.Definition = definition;
                }
                return ret;
            }
            catch
            {
                // Ignore errors in this case
                return null;
            }
        }
    }
}
