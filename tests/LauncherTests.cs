using System;
using System.IO;
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evdaVik.Tests
{
    public class ApiUnreachableTests : IDisposable
    {
        private readonly string oldDirectory = Directory.GetCurrentDirectory();

        public ApiUnreachableTests()
        {
            var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(temp);
            Directory.SetCurrentDirectory(temp);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDirectory);
        }

        [Fact]
        public void WithoutTheApiNothingIsAvailableOrOffered()
        {
            var vm = new MainWindowViewModel();
            Assert.Equal(3, vm.LeftHandMenus.Count);
            Assert.Empty(vm.Versions);

            vm.SelectedItem = vm.LeftHandMenus[0];

            Assert.Equal("selbevex 3.0", vm.Body.Title);
            Assert.Equal("Not available", vm.VersionAvailable);
            Assert.Equal("Not installed", vm.VersionInstalled);
            Assert.False(vm.OfferInstall);
            Assert.False(vm.OfferUpdate);
            Assert.False(vm.OfferPlay);
        }
    }
}
