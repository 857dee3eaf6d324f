/*
 * Helper for matching a file extension against a list of lower-case extensions.
 */
using System;
using System.Collections;

namespace SOLTATOR.CommonClass
{
    public class StaticFunctions
    {
        /// <summary>
        /// 拡張子がリストにあるかを返す。リストの拡張子は小文字なので、大文字の拡張子も一致させる
        /// </summary>
        /// <param name="extension">調べる拡張子（".ppm"など）</param>
        /// <param name="extensions">小文字の拡張子のリスト</param>
        /// <returns>リストにある場合にtrueを返す</returns>
        public static Boolean CheckExtension(String extension, ArrayList extensions)
        {
            // Contains uses Equals, so the dot must be present in both: ".PPM" matches ".ppm",
            // "ppm" does not.
            return extensions.Contains(extension.ToLower());
        }
    }
}
