namespace XL5Dash.GlobalMediaActivation {
    using System;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1055.0")]
    public partial class PostDataCompletedEventArgs : AsyncCompletedEventArgs {
        
        internal PostDataCompletedEventArgs(Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
}
