<%@ Application Language="C#" Inherits="Dorvinor.vgoSSR.PasswordResetService.Global" %>
