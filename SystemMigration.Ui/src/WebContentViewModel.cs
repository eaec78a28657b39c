/*
 * Observable view model that receives a Uri through its navigation parameter.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SystemMigration.Ui
{
    public class WebContentViewModel : ObservableObject, IParameterReceiver<Uri>
    {
        public Uri Parameter { get; set; }
    }
}
