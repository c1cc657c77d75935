#region

using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Velnodex.Classes;
using GalaSoft.MvvmLight;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

#endregion

namespace Velnodex.Model {
    public partial class DataService : IDataService {
    }
}
