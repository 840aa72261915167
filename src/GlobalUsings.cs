global using WelveRio.Interfaces;
global using WelveRio.Messages;
global using WelveRio.SQLiteEx;
global using VELVATRO.DTO;
global using System.Windows.Input;
global using CommunityToolkit.Mvvm.Messaging;
global using CommunityToolkit.Mvvm.Input;
global using Microsoft.AppCenter.Crashes;
