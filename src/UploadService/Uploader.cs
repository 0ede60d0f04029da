namespace sysavio.UploadService {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SOAP", Namespace="urn:UploadService")]
    public class Uploader : System.Web.Services.Protocols.SoapHttpClientProtocol {

        private System.Threading.SendOrPostCallback helloOperationCompleted;

        private System.Threading.SendOrPostCallback itemdropOperationCompleted;

        private System.Threading.SendOrPostCallback moblocOperationCompleted;

        private System.Threading.SendOrPostCallback itemlinkOperationCompleted;

        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public Uploader() {
            this.Url = "http://updates.example/sysavio/";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }

        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }

        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }

        /// <remarks/>
        public event helloCompletedEventHandler helloCompleted;

        /// <remarks/>
        public event itemdropCompletedEventHandler itemdropCompleted;

        /// <remarks/>
        public event moblocCompletedEventHandler moblocCompleted;

        /// <remarks/>
        public event itemlinkCompletedEventHandler itemlinkCompleted;

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:UploadService#hello", RequestNamespace="urn:UploadService", ResponseNamespace="urn:UploadService")]
        public string hello(string name) {
            object[] results = this.Invoke("hello", new object[] {
                        name});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult Beginhello(string name, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("hello", new object[] {
                        name}, callback, asyncState);
        }

        /// <remarks/>
        public string Endhello(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void helloAsync(string name) {
            this.helloAsync(name, null);
        }

        /// <remarks/>
        public void helloAsync(string name, object userState) {
            if ((this.helloOperationCompleted == null)) {
                this.helloOperationCompleted = new System.Threading.SendOrPostCallback(this.OnhelloOperationCompleted);
            }
            this.InvokeAsync("hello", new object[] {
                        name}, this.helloOperationCompleted, userState);
        }

        private void OnhelloOperationCompleted(object arg) {
            if ((this.helloCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.helloCompleted(this, new helloCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:UploadService#itemdrop", RequestNamespace="urn:UploadService", ResponseNamespace="urn:UploadService")]
        public string itemdrop(string submitter, string[] mob, string[] item) {
            object[] results = this.Invoke("itemdrop", new object[] {
                        submitter,
                        mob,
                        item});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult Beginitemdrop(string submitter, string[] mob, string[] item, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("itemdrop", new object[] {
                        submitter,
                        mob,
                        item}, callback, asyncState);
        }

        /// <remarks/>
        public string Enditemdrop(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void itemdropAsync(string submitter, string[] mob, string[] item) {
            this.itemdropAsync(submitter, mob, item, null);
        }

        /// <remarks/>
        public void itemdropAsync(string submitter, string[] mob, string[] item, object userState) {
            if ((this.itemdropOperationCompleted == null)) {
                this.itemdropOperationCompleted = new System.Threading.SendOrPostCallback(this.OnitemdropOperationCompleted);
            }
            this.InvokeAsync("itemdrop", new object[] {
                        submitter,
                        mob,
                        item}, this.itemdropOperationCompleted, userState);
        }

        private void OnitemdropOperationCompleted(object arg) {
            if ((this.itemdropCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.itemdropCompleted(this, new itemdropCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:UploadService#mobloc", RequestNamespace="urn:UploadService", ResponseNamespace="urn:UploadService")]
        public string mobloc(string submitter, string[] mob, string[] zone, string[] xyz) {
            object[] results = this.Invoke("mobloc", new object[] {
                        submitter,
                        mob,
                        zone,
                        xyz});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult Beginmobloc(string submitter, string[] mob, string[] zone, string[] xyz, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("mobloc", new object[] {
                        submitter,
                        mob,
                        zone,
                        xyz}, callback, asyncState);
        }

        /// <remarks/>
        public string Endmobloc(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void moblocAsync(string submitter, string[] mob, string[] zone, string[] xyz) {
            this.moblocAsync(submitter, mob, zone, xyz, null);
        }

        /// <remarks/>
        public void moblocAsync(string submitter, string[] mob, string[] zone, string[] xyz, object userState) {
            if ((this.moblocOperationCompleted == null)) {
                this.moblocOperationCompleted = new System.Threading.SendOrPostCallback(this.OnmoblocOperationCompleted);
            }
            this.InvokeAsync("mobloc", new object[] {
                        submitter,
                        mob,
                        zone,
                        xyz}, this.moblocOperationCompleted, userState);
        }

        private void OnmoblocOperationCompleted(object arg) {
            if ((this.moblocCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.moblocCompleted(this, new moblocCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:UploadService#itemlink", RequestNamespace="urn:UploadService", ResponseNamespace="urn:UploadService")]
        public string itemlink(string submitter, string[] links) {
            object[] results = this.Invoke("itemlink", new object[] {
                        submitter,
                        links});
            return ((string)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult Beginitemlink(string submitter, string[] links, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("itemlink", new object[] {
                        submitter,
                        links}, callback, asyncState);
        }

        /// <remarks/>
        public string Enditemlink(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        /// <remarks/>
        public void itemlinkAsync(string submitter, string[] links) {
            this.itemlinkAsync(submitter, links, null);
        }

        /// <remarks/>
        public void itemlinkAsync(string submitter, string[] links, object userState) {
            if ((this.itemlinkOperationCompleted == null)) {
                this.itemlinkOperationCompleted = new System.Threading.SendOrPostCallback(this.OnitemlinkOperationCompleted);
            }
            this.InvokeAsync("itemlink", new object[] {
                        submitter,
                        links}, this.itemlinkOperationCompleted, userState);
        }

        private void OnitemlinkOperationCompleted(object arg) {
            if ((this.itemlinkCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.itemlinkCompleted(this, new itemlinkCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }

        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}
