/*
 * Backs a view that compares an original image with its optimized version. The constructor stores
 * both paths and their file names. Four lazily built commands open either file or its folder
 * through the shell, reading the path properties at the moment each command runs.
 */
using System;
using GalaSoft.MvvmLight.Command;
using System.IO;
using CalmeTec.Core;
using System.Diagnostics;
using System.Security;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Input;

namespace CalmeTec.ViewModel
{
    public class DifferenceViewModel : BaseViewModel
    {
        /// <summary>
        /// Both arguments must be non-null because a FileInfo is built from each; only the last
        /// path component is kept for display.
        /// </summary>
        public DifferenceViewModel(string original, string optimized)
        {
            OriginalImagePath = original;
            OptimizedImagePath = optimized;

            OriginalImageName = new FileInfo(original).Name;
            OptimizedImageName = new FileInfo(optimized).Name;
        }

        public String OriginalImagePath { get; set; }
        public String OptimizedImagePath { get; set; }

        public string OriginalImageName { get; set; }
        public string OptimizedImageName { get; set; }

        /// <summary>
        /// Read from the current settings on every get, so it follows the license state without its
        /// own change notification.
        /// </summary>
        public bool IsDestinationVisible
        {
            get
            {
                return SettingsUtil.Current.HasLicense;
            }
        }

        ICommand _openOriginalCommand, _openOriginalFolderCommand, _openOptimizedCommand, _openOptimizedFolderCommand;

        public ICommand OpenOriginalCommand
        {
            get
            {
                // Built on first access and cached, so bindings always receive the same command
                // object.
                if (_openOriginalCommand == null)
                    _openOriginalCommand = new RelayCommand(() => OpenPath(OriginalImagePath));

                return _openOriginalCommand;
            }
        }

        public ICommand OpenOriginalFolderCommand
        {
            get
            {
                // The folder is resolved when the command runs, so it follows later changes to
                // OriginalImagePath.
                if (_openOriginalFolderCommand == null)
                    _openOriginalFolderCommand = new RelayCommand(() => OpenPath(new FileInfo(OriginalImagePath).Directory.FullName));

                return _openOriginalFolderCommand;
            }
        }

        public ICommand OpenOptimizedCommand
        {
            get
            {
                if (_openOptimizedCommand == null)
                    _openOptimizedCommand = new RelayCommand(() => OpenPath(OptimizedImagePath));

                return _openOptimizedCommand;
            }
        }

        public ICommand OpenOptimizedFolderCommand
        {
            get
            {
                if (_openOptimizedFolderCommand == null)
                    _openOptimizedFolderCommand = new RelayCommand(() => OpenPath(new FileInfo(OptimizedImagePath).Directory.FullName));

                return _openOptimizedFolderCommand;
            }
        }

        /// <summary>
        /// Hands the path to the shell, which opens a file with its associated program and a folder
        /// in the file browser.
        /// </summary>
        private void OpenPath(string path)
        {
            Process.Start(path);
        }

    }
}
