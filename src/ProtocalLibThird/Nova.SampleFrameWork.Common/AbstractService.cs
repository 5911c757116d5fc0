/*
 * Gives each derived type one lazily created instance, built on the first Instance access; Lazy's
 * default mode creates it only once across threads.
 */
using System;

namespace Nova.SampleFrameWork.Common
{
    /// <summary>
    /// 单例服务基类
    /// </summary>
    public abstract class AbstractService<T> where T : AbstractService<T>, new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return instance.Value; }
        }
    }
}
