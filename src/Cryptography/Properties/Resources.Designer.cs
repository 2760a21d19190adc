namespace RALNONO.Common.Cryptography.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RALNONO.Common.Cryptography.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての資産検索リソースの
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Cannot find the requested certificate. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string CertificateNotFound {
            get {
                return ResourceManager.GetString("CertificateNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   The request was denied. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string CertRequestDenied {
            get {
                return ResourceManager.GetString("CertRequestDenied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   An error occurred while processing the request. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string CertRequestError {
            get {
                return ResourceManager.GetString("CertRequestError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   The certificate was successfully issued. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string CertRequestIssued {
            get {
                return ResourceManager.GetString("CertRequestIssued", resourceCulture);
            }
        }
        
        /// <summary>
        ///   The certificate was successfully issued. Retrieve the finished request the next time you contact the certification authority. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string CertRequestIssuedOutOfBand {
            get {
                return ResourceManager.GetString("CertRequestIssuedOutOfBand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   The certification authority has revoked the request. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string CertRequestRevoked {
            get {
                return ResourceManager.GetString("CertRequestRevoked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   The request is under submission. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string CertRequestUnderSubmission {
            get {
                return ResourceManager.GetString("CertRequestUnderSubmission", resourceCulture);
            }
        }
        
        /// <summary>
        ///   The data in the message is invalid. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageFormatError {
            get {
                return ResourceManager.GetString("MessageFormatError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   More than one certificate match was found. Refine your search criteria. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string MoreThanOneCertificateFound {
            get {
                return ResourceManager.GetString("MoreThanOneCertificateFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Unable to allocate a buffer for storing the result data. のようなローカライズされた文字列を検索します。
        /// </summary>
        internal static string UnableAllocateBuffer {
            get {
                return ResourceManager.GetString("UnableAllocateBuffer", resourceCulture);
            }
        }
    }
}
