namespace XL5Dash
{
    class DeviceConnectionEvent
    {
        public delegate void ConnectionHandler();

        public bool IsConnected
        {
            get;
            set;
        }

        public bool IsLoading
        {
            get;
            set;
        }

        // Any items subscribing to the device_disconnected event will have their delegate invoked
        public event ConnectionHandler DeviceDisconnected;

        // Any items subscribing to the device_connected event will have their delegate invoked
        public event ConnectionHandler DeviceConnected;

        // Any items subscribing to the LoadingStarted event will have their delegate invoked
        public event ConnectionHandler LoadingStarted;

        // Any items subscribing to the LoadingFinished event will have their delegate invoked
        public event ConnectionHandler LoadingFinished;

        /// <summary>
        /// Loading events fire before connection events, and only on transitions. Every event needs
        /// a subscriber before its transition occurs, since invoking a null event throws.
        /// </summary>
        public void DeviceIsConnected(bool isConnected, bool isLoading)
        {
            if (IsLoading && !isLoading)
            {
                LoadingFinished();
            }

            // Non-short-circuit & gives the same result as && for two bools.
            if (!IsLoading & isLoading)
            {
                LoadingStarted();
            }

            // IsLoading is updated even when the connection state does not change.
            IsLoading = isLoading;

            if (isConnected == IsConnected)
            {
                return;
            }

            IsConnected = isConnected;

            if (IsConnected)
            {
                DeviceConnected();
            }
            else
            {
                DeviceDisconnected();
            }
        }
    }
}
