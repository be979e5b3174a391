/*
 * Derives deterministic GUIDs by MD5-hashing a fixed namespace GUID followed by the function Id,
 * so the same Id yields the same item and docker GUIDs on every run. Two separate namespaces keep
 * an Id's item GUID distinct from its docker GUID.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Start
{
    /// <summary>
    /// 定制 Docker 的稳定 GUID：与 AppUI.xslt 注册表里的 GUID 必须一致。
    /// 用 Name-based MD5 (v3) 生成。
    /// </summary>
    public static class CustomDockerIds
    {
        /// <summary>命名空间 GUID（勿随手改）。</summary>
        private static readonly Guid ItemNs = new Guid("a1111111-2222-4333-8444-555555555501");
        private static readonly Guid DockerNs = new Guid("b2222222-3333-4444-8555-666666666602");

        public static Guid ItemGuid(string functionId) => GuidV3(ItemNs, functionId);

        public static Guid DockerGuid(string functionId) => GuidV3(DockerNs, functionId);

        public static string ItemGuidStr(string functionId) => ItemGuid(functionId).ToString();

        public static string DockerGuidStr(string functionId) => DockerGuid(functionId).ToString();

        private static Guid GuidV3(Guid namespaceGuid, string name)
        {
            // Null and empty names both hash only the namespace bytes, so they share one GUID.
            if (string.IsNullOrEmpty(name)) name = "";
            byte[] ns = namespaceGuid.ToByteArray();
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] buf = new byte[ns.Length + nameBytes.Length];
            Buffer.BlockCopy(ns, 0, buf, 0, ns.Length);
            Buffer.BlockCopy(nameBytes, 0, buf, ns.Length, nameBytes.Length);

            byte[] hash;
            using (var md5 = MD5.Create())
                hash = md5.ComputeHash(buf);

            // Forces the high nibble of byte 6 to 3 and the top two bits of byte 8 to binary 10
            // before the 16 hash bytes become the Guid.
            hash[6] = (byte)((hash[6] & 0x0F) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
            return new Guid(hash);
        }
    }
}
