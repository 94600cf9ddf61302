namespace miniCPF {
    using System;

    /// <summary>
    ///   A strong-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルド
    // し直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager manager;
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((manager == null)) {
                    manager = new global::System.Resources.ResourceManager("miniCPF.Resources", typeof(Resources).Assembly);
                }
                return manager;
            }
        }
        
        [global::System.SerializableAttribute()]
        internal enum StringResources : short
        {
            String1 = 1228,        // Resources\StringResources\String1.string
        }
        internal static string GetString(StringResources id)
        {
            return (string)global::Microsoft.SPOT.ResourceUtility.GetObject(Resources.ResourceManager, id);
        }
    }
}
